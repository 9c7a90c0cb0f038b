/*
 * Signals that a certificate request was accepted but is still pending, and carries the request id
 * so the caller can fetch the certificate later. The one-argument constructor builds a standard
 * message around the id, and the two-argument constructor takes custom text.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace SollaTra.CAs
{
    class CertPendingException : Exception
    {
        int m_requestId;
        /// <summary>
        /// Leaves RequestId at 0, since no id is supplied.
        /// </summary>
        public CertPendingException() : base() { }

        public CertPendingException(int requestId) :
            base(String.Format("The certificate request was taken under submission and is pending issuance. The request Id is {0}.  Once the certificate has been issued, use this Id to retrieve", requestId))
        {
            this.RequestId = requestId;
        }


        public CertPendingException(int requestId, string message) :
            base(message) 
        {
            this.RequestId = requestId;
        }

        public int RequestId
        {
            get{return m_requestId; }
            set { m_requestId = value;}
        }
    }
}
