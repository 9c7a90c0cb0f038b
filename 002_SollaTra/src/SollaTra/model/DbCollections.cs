/*
 * Collection names in the certman database. Template requests are signalled in
 * TEMPLATES_NOTIFY_REQ and queued in TEMPLATES, while CAS, CREDENTIALS and AGENTS back the CA and
 * credential lookups and agent registration.
 */
using System;

namespace SollaTra.model
{
    public class DbCollections
    {
        //
        // Templates collections
        // 
        public static String TEMPLATES_NOTIFY_REQ = "mstemplatesnotifyreq";
        public static String TEMPLATES_NOTIFY_RESP = "mstemplatesnotifyresp";
        public static String TEMPLATES = "mstemplates";

        public static String CERTS_NOTIFY_REQ = "certsnotifyreq";

        public static String CERTIFICATES_REQ_MSGS = "certificaterequestmsgs";
        public static String CERTIFICATES = "certificates";
        public static String CERTIFICATE_REQUESTS = "certificaterequests";

        public static String CAS = "certissuers";
        public static String CREDENTIALS = "cacredentials";

        public static String LOGS = "logs";
        public static String AGENTS = "caagents";
    }
}
