/*
 * Wraps the Windows certificate services COM interfaces (CERTCLILib request and config objects,
 * CERTADMINLib admin objects) to pick a CA, submit a base64 CSR, approve pending requests, fetch
 * issued certificates, revoke by serial number, and read the CA's certificates and templates.
 * Credentials are stored on the instance first, either explicitly through setUserDetails or as a
 * credential-store name through setCredentialName. Each public operation then calls
 * getImpersonator, does its COM work under that identity, and undoes the impersonation in a
 * finally block. COM admin objects are released with FinalReleaseComObject as soon as each call
 * finishes.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text.RegularExpressions;
using SollaTra.utils;
using CERTCLILib;
using SollaTra.log;
using SollaTra.Credentials;
using System.Collections.Generic;
using System.Linq;
namespace SollaTra.CAs
{
    public class Adcs
    {
        /// <summary>
        /// Keys are lowercase so GetReasonCode can match any casing; the integer is the reason code
        /// handed to RevokeCertificate, e.g. "superseded" sends 4.
        /// </summary>
        static Dictionary<string, int> revocationReasons = new Dictionary<string, int>()
        {
            {"unspecified", 0},
            {"key compromise", 1},
            {"ca compromise", 2},
            {"affiliation changed", 3},
            {"superseded", 4},
            {"cessation of operation", 5},
            {"hold", 6}
        };
        /// <summary>
        /// Flag, disposition and property values passed to or compared with the results of the
        /// certificate services COM calls; only some of them are referenced below.
        /// </summary>
        private const int CC_DEFAULTCONFIG = 0;
        private const int CC_UIPICKCONFIG = 1;
        private const int CC_FIRSTCONFIG = 2;
        private const int CC_LOCALCONFIG = 3;
        private const int CC_LOCALACTIVECONFIG = 4;
        private const int CC_UIPICKCONFIGSKIPLOCALCA = 5;
        private const int CR_IN_BASE64 = 1;
        private const int CR_IN_FORMATANY = 0;
        private const int CR_IN_PKCS10 = 0x100;
        private const int CV_OUT_BASE64HEADER = 0;
        private const int CV_OUT_BASE64 = 1;
        private const int CV_OUT_BINARY = 2;
        private const int CV_OUT_BASE64REQUESTHEADER = 3;
        private const int CV_OUT_HEX = 4;
        private const int CV_OUT_HEXASCII = 5;
        private const int CR_DISP_INCOMPLETE = 0;
        private const int CR_DISP_ERROR = 1;
        private const int CR_DISP_DENIED = 2;
        private const int CR_DISP_ISSUED = 3;
        private const int CR_DISP_ISSUED_OUT_OF_BAND = 4;
        private const int CR_DISP_UNDER_SUBMISSION = 5;
        private const int CR_DISP_REVOKED = 6;
        private const int CR_DISP_INVALID_SERIALNBR = 7;
        private const int CR_DISP_CONFIG = 8;
        private const int CR_DISP_DB_FAILED = 9;
        private const int CR_OUT_BASE64 = 0x1;
        private const int CR_OUT_CHAIN = 0x100;
        private const int CR_PROP_CASIGCERTCOUNT = 11;
        private const int CR_PROP_CASIGCERT = 12;
        private const int CR_PROP_CASIGCERTCHAIN = 13;
        private const int PROPTYPE_LONG = 0x00000001;
        private const int PROPTYPE_BINARY = 0x00000003;
        /// <summary>
        /// Manual credentials from setUserDetails always win over the credential-store name,
        /// because getImpersonator tests m_useManualCredentials first.
        /// </summary>
        private string m_credentialName;
        private string m_username;
        private string m_domain;
        private string m_password;
        private bool m_useManualCredentials = false;
        /// <summary>
        /// Returns an Impersonator that is already impersonating (service logon type), or null when
        /// neither manual credentials nor a stored credential exist, in which case callers run as
        /// the current identity.
        /// </summary>
        private Impersonator getImpersonator()
        {
            Impersonator impersonator = null;
            LogonType lType = LogonType.LOGON32_LOGON_SERVICE;
            if (m_useManualCredentials)
            {
                impersonator = new Impersonator(m_username, m_domain, m_password, lType, LogonProvider.LOGON32_PROVIDER_DEFAULT);
            }
            else if (CredentialStore.HaveCredential(m_credentialName))
            {
                impersonator = new Impersonator(CredentialStore.GetUsername(m_credentialName), CredentialStore.GetDomain(m_credentialName), CredentialStore.GetPassword(m_credentialName), lType, LogonProvider.LOGON32_PROVIDER_DEFAULT);
            }
            return impersonator;
        }
        /// <summary>
        /// Asks CCertConfig for the local CA configuration string; any COM failure is rethrown with
        /// a hint about domain setup and the inner message appended.
        /// </summary>
        public static string GetDefaultCa()
        {
            try
            {
                CCertConfig config = new CCertConfig();
                return config.GetConfig(CC_LOCALCONFIG);
            }
            catch (Exception ex)
            {
                throw new Exception("No default CA could be found. Ensure this machine is part of a domain that has a CA configured for use.  Run certutil from the command line will list all available CAs. Details (" + ex.Message + ")");
            }
        }
        /// <summary>
        /// Opens the interactive CA picker dialog, so it only works where a UI can be shown;
        /// failures are wrapped the same way as GetDefaultCa.
        /// </summary>
        public static string ChooseCaFromList()
        {
            try
            {
                CCertConfig config = new CCertConfig();
                return config.GetConfig(CC_UIPICKCONFIG);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to display the CA list. Ensure this machine is part of a domain that has a CA configured for use.  Run certutil from the command line will list all available CAs. Details (" + ex.Message + ")");
            }
        }
        public void setCredentialName(string credName)
        {
            m_credentialName = credName;
        }
        /// <summary>
        /// Setting these switches the instance to manual credentials permanently; a later
        /// setCredentialName does not clear the flag.
        /// </summary>
        public void setUserDetails(string username, string domain, string password)
        {
            m_username = username;
            m_domain = domain;
            m_password = password;
            m_useManualCredentials = true;
        }
        /// <summary>
        /// Returns the certificate as base64, or a base64 PKCS#7 with the chain when returnAsP7 is
        /// true; a request left pending is approved through approveRequest and then re-fetched, and
        /// any other non-issued status throws.
        /// </summary>
        public string submitRequest(string b64Request, string caDetails, string templateName, bool returnAsP7)
        {
            // Taken before the try, so a logon failure inside getImpersonator propagates without
            // reaching the finally.
            Impersonator impn = getImpersonator();
            try
            {
                CCertConfig config = new CCertConfig();
                CCertRequest req = new CCertRequest();
                // A null or empty CA string falls back to the UI picker, which blocks until the
                // user chooses.
                if (caDetails == null || caDetails.Length == 0)
                {
                    caDetails = config.GetConfig(CC_UIPICKCONFIG);
                }
                string attribs = "";
                if(templateName != null && templateName.Length > 0)
                {
                    attribs = "CertificateTemplate:" + templateName;
                }
                // The CSR goes through Utils.CleanCsr before Submit, which is told to expect
                // base64 input via CR_IN_BASE64.
                b64Request = utils.Utils.CleanCsr(b64Request);  
                int statusCode = req.Submit(CR_IN_BASE64, b64Request, attribs, caDetails);
                if (statusCode != CR_DISP_ISSUED)
                {
                    string err = req.GetDispositionMessage();
                    // Pending path: the request is resubmitted through the admin interface under
                    // the same impersonated identity, then RetrievePending reloads the now-issued
                    // certificate into req so GetCertificate below can read it.
                    if (statusCode == CR_DISP_UNDER_SUBMISSION)
                    {
                        int requestId = req.GetRequestId();
                        approveRequest(caDetails, requestId);
                        req.RetrievePending(requestId, caDetails);
                    } else { 
                        throw new Exception("The submission of the CSR to the CA failed: " + err + ", Last status: " + req.GetLastStatus());
                    }
                }
                // Base64 alone is 1; adding the chain flag gives 0x101, which makes GetCertificate
                // return the PKCS#7 with the chain.
                int mode = CV_OUT_BASE64;
                if(returnAsP7)
                {
                    mode = CV_OUT_BASE64 | CR_OUT_CHAIN;
                }
                return req.GetCertificate(mode);
            } catch (Exception ex) { 
                throw ex;
            }
            finally
            {
                // Runs on success and on every exception, so the thread identity is always
                // restored after the COM calls.
                if(impn != null)
                {
                    impn.UndoImpersonation();
                }
            }
        }

        /// <summary>
        /// Resubmits a pending request so the CA issues it; no impersonation is set up here, so it
        /// runs as whatever identity the caller currently has. Failures are rethrown with the
        /// request id in the message.
        /// </summary>
        public void approveRequest(string caDetails, int requestId)
        {
            CERTADMINLib.CCertAdmin admin = null;
            try
            {
                admin = new CERTADMINLib.CCertAdmin();
                admin.ResubmitRequest(caDetails, requestId);                
                return;
            } catch (Exception ex) {
                throw new Exception("Approval failed. An attempt was made to approve the request " + requestId.ToString() + " but this failed: " + ex.Message);
            }
            finally
            {
                if(admin != null && Marshal.IsComObject(admin))
                {
                    Marshal.FinalReleaseComObject(admin);
                }  
            }
        }
        /// <summary>
        /// Only an issued disposition returns data (base64 PKCS#7 with chain); every other
        /// disposition becomes a CertPendingException that carries requestId so the caller can
        /// retry or report it.
        /// </summary>
        public string getIssuedCertFromCA(int requestId, string caDetails)
        {
            CCertRequest req = new CCertRequest();
            Impersonator impn = getImpersonator();
            try
            {
                int result = req.RetrievePending(requestId, caDetails);
                // Unknown values, such as revoked or invalid serial, fall into default and get the
                // generic "check the request Id" message.
                switch (result)
                {
                    case CR_DISP_ISSUED: // certificate issued
                        {
                            return req.GetCertificate(CV_OUT_BASE64 | CR_OUT_CHAIN);
                        }
                    case CR_DISP_UNDER_SUBMISSION:
                        {
                            throw new CertPendingException(requestId, "The certificate is still pending issuance, it may require manual issuance at the CA. Try again later");
                        }
                    case CR_DISP_INCOMPLETE:
                        {
                            throw new CertPendingException(requestId, "The request did not complete. Check the CA for details. (" + req.GetDispositionMessage() + ")");
                        }
                    case CR_DISP_ERROR:
                        {
                            throw new CertPendingException(requestId, "The request failed.  Check the CA for details. (" + req.GetDispositionMessage() + ")");
                        }
                    case CR_DISP_DENIED:
                        {
                            throw new CertPendingException(requestId, "The request was denied.  Check the CA for details. (" + req.GetDispositionMessage() + ")");
                        }
                    case CR_DISP_ISSUED_OUT_OF_BAND:
                        {
                            throw new CertPendingException(requestId, "The certificate has been issued separately. Check the CA for details. (" + req.GetDispositionMessage() + ")");
                        }
                    default:
                        {
                            throw new CertPendingException(requestId, "Could not retrieve the certificate. Check the request Id is correct and the CA for more details. (" + req.GetDispositionMessage() + ")");
                        }
                }
            }
            catch (CertPendingException cpEx)
            {
                throw cpEx;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (impn != null)
                {
                    impn.UndoImpersonation();
                }
            }
        }

        /// <summary>
        /// Lowercases the reason and looks it up; an unknown reason (KeyNotFoundException) or a
        /// null one (NullReferenceException) yields 0, e.g. "Key Compromise" gives 1 and "expired"
        /// gives 0.
        /// </summary>
        private int GetReasonCode(string reason)
        {
            try
            {
                return revocationReasons[reason.ToLower()];
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Revokes by serial number under the configured identity; COM errors, argument errors and
        /// anything else are each rewrapped with a different hint so callers see one Exception
        /// type.
        /// </summary>
        public void revokeCert(string caConfig, string serialNum, string reason)
        {
            CERTADMINLib.CCertAdmin certadmin = null;
            Impersonator impn = getImpersonator();
            try
            {
                int code = GetReasonCode(reason);
                certadmin = new CERTADMINLib.CCertAdmin();
                // The revocation takes effect at the local time of this call.
                certadmin.RevokeCertificate(caConfig, serialNum, code, DateTime.Now);
                return;
            }
            catch (COMException ex)
            {
                throw new Exception("Revocation failed. The CA may be down or the CA configuration is not correct. " + ex.Message);
            }
            catch (ArgumentException ex)
            {
                throw new Exception("Revocation failed. Check the serial number is correct and the certificate was issued from this CA. " + ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception("Revocation failed. " + ex.Message);
            }
            finally
            {
                if (certadmin != null && Marshal.IsComObject(certadmin))
                {
                    Marshal.FinalReleaseComObject(certadmin);
                }
                if (impn != null)
                {
                    impn.UndoImpersonation();
                }
            }
        }

        /// <summary>
        /// Reads how many CA signing certificates exist, then fetches the chain for the newest one
        /// and splits that PKCS#7 into individual certificates.
        /// </summary>
        public ArrayList getCaCerts(string caDetails)
        {
            CERTADMINLib.CCertAdmin certadmin = null;
            Impersonator impn = getImpersonator();
            try
            {
                certadmin = new CERTADMINLib.CCertAdmin();
                int numCerts = (int)certadmin.GetCAProperty(caDetails, CR_PROP_CASIGCERTCOUNT, 0, PROPTYPE_LONG, CV_OUT_BINARY);
                // Indexes are zero-based, so with a count of 3 this asks for index 2, the most
                // recent CA certificate.
                var b64Certs = (string)certadmin.GetCAProperty(caDetails, CR_PROP_CASIGCERTCHAIN, numCerts - 1, PROPTYPE_BINARY, CV_OUT_BASE64);
                ArrayList certs = SollaTra.utils.Utils.GetCertsFromP7(b64Certs);
                return certs;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to obtain certificates from the CA. " + ex.Message);
            }
            finally
            {
                if (certadmin != null && Marshal.IsComObject(certadmin))
                {
                    Marshal.FinalReleaseComObject(certadmin);
                }
                if (impn != null)
                {
                    impn.UndoImpersonation();
                }
            }
        }
        /// <summary>
        /// Reads the CA's template property as one newline-separated string and returns the lines
        /// as an ArrayList; an empty CA string opens the picker, as in submitRequest.
        /// </summary>
        public ArrayList getTemplates(string caDetails)
        {
            Impersonator impn = getImpersonator();
            try
            {
                CCertRequest req = new CCertRequest();
                int CR_PROP_TEMPLATES = 29;
                int PROPTYPE_STRING = 4;
                CCertConfig config = new CCertConfig();
                if (caDetails == null || caDetails.Length == 0)
                {
                    caDetails = config.GetConfig(CC_UIPICKCONFIG);
                }
                var strTemplates = ((string)req.GetCAProperty(caDetails, CR_PROP_TEMPLATES, 0, PROPTYPE_STRING, 0));
                ArrayList templates = new ArrayList();
                // Only lines containing at least one ASCII letter are kept, so blank lines and
                // lines like "1.2.3" are dropped; a line is added unchanged, not just its matched
                // letters.
                Regex regex = new Regex(@"([A-Za-z]+)");
                foreach (var template in Regex.Split(strTemplates, @"\n"))
                {
                    if (regex.Match(template).Success)
                    {
                        templates.Add(template);
                    }
                }
                return templates;
            }
            catch (Exception ex)
            {
                throw new Exception("There was an error obtaining the templates from the CA.  Check the CA details are correct - they should be in the format 'hostname\\ca name' as returned in the Config entry when certutils is run. Details (" + ex.Message + ")");
            }
            finally
            {
                if (impn != null)
                {
                    impn.UndoImpersonation();
                }
            }
        }
    }
}
