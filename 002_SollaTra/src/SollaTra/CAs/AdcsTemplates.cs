/*
 * Reads one certificate template object from Active Directory and answers questions about its
 * settings. getTemplateDetails binds to the template's entry under the configuration container and
 * copies every returned property into a string dictionary, storing byte arrays as Base64, inside
 * an AdcsTemplateDetails. The remaining public methods take that object and test key usage bits,
 * EKU or application policy OIDs, or turn the stored period values into hours or years. Call
 * setCredentialName before getTemplateDetails if a stored credential should be used for the bind.
 * Lookup failures in the query methods return false or 0 rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Security.Permissions;
using System.DirectoryServices;
using System.IO;
using System.DirectoryServices.ActiveDirectory;
using SollaTra.Credentials;

namespace SollaTra.CAs
{
    public class AdcsTemplates
    {
        private const string TEMPLATE_APP_POLICY_STR = "mspki-certificate-application-policy";
        private const string TEMPLATE_KEY_USAGE_STR = "pkikeyusage";
        private const string TEMPLATE_EKU_STR = "pkiextendedkeyusage";
        private const string TEMPLATE_PKI_EXPIRATION_PERIOD = "pkiexpirationperiod";
        private const string TEMPLATE_PKI_OVERLAP_PERIOD = "pkioverlapperiod";

        /// <summary>
        /// OID strings that templateHasEKU compares against values of the pkiextendedkeyusage
        /// attribute.
        /// </summary>
        public class EKU
        {
            public const string CODE_SIGNING = "1.3.6.1.5.5.7.3.3";
            public const string OCSP_SIGNING = "1.3.6.1.5.5.7.3.9";
            public const string CLIENT_AUTH = "1.3.6.1.5.5.7.3.2";
            public const string SERVER_AUTH = "1.3.6.1.5.5.7.3.1";
            public const string SMARTCARD_LOGIN = "1.3.6.1.4.1.311.20.2.2";
            public const string EMAIL_PROTECTION = "1.3.6.1.5.5.7.3.4";
        }

        /// <summary>
        /// OID strings that templateHasAppPolicy compares against values of the
        /// mspki-certificate-application-policy attribute.
        /// </summary>
        public class AppPolicy
        {
            public const string OCSP_NOCHECK = "1.3.6.1.5.5.7.48.1.5";
            public const string OCSP_SIGNING = "1.3.6.1.5.5.7.3.9";
            public const string SERVER_AUTH = "1.3.6.1.5.5.7.3.1";
            public const string CLIENT_AUTH = "1.3.6.1.5.5.7.3.2";
        }

        public class KeyUsage
        {
            public const byte DIGITAL_SIGNATURE = 0;
            public const byte NON_REPUDIATION = 1;
            public const byte KEY_ENCIPHER = 2;
            public const byte DATA_ENCIPHER = 3;
            public const byte KEY_AGREEMENT = 4;
            public const byte CERT_SIGN = 5;
            public const byte CRL_SIGN = 6;
            public const byte ENCIPHER_ONLY = 7;
            public const byte DECIPHER_ONLY = 8;
        }

        /// <summary>
        /// Name looked up in CredentialStore when the directory entry is created; it is read only
        /// at bind time, so changing it affects later calls to getTemplateDetails.
        /// </summary>
        private string m_credentialName;
        public void setCredentialName(string credName)
        {
            m_credentialName = credName;
        }

        /// <summary>
        /// getFiletimePeriod divides by 3600 for HOURS and by 31536000 for YEARS; any other value
        /// cast to this enum gets raw seconds.
        /// </summary>
        public enum TemplatePeriod
        {
            HOURS=0,
            YEARS=1
        }

        private const int CC_UIPICKCONFIG = 0x1;

        /// <summary>
        /// Uses the first domain of the current forest as the LDAP server name. Every exception
        /// inside, including the two thrown here, is rethrown as a new Exception that keeps only
        /// the message, prefixed with "Unable to get local domain."
        /// </summary>
        private string getLocalDomainName()
        {
            try
            {
                System.DirectoryServices.ActiveDirectory.DomainCollection domains = Forest.GetCurrentForest().Domains;
                if (domains != null)
                {
                    Domain domain = domains[0];
                    if (domain != null)
                    {
                        return domain.Name ;
                    }
                    else
                    {
                        throw new Exception("If you are attempting to access a remote domain (or this machine is not domain connected), use ldap://[ldapserver] (two slashes) for the URI");
                    }
                }
                else
                {
                    throw new Exception("If you are attempting to access a remote domain (or this machine is not domain connected), use ldap://[ldapserver] (two slashes) for the URI");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get local domain. " + ex.Message);
            }
        }



        /// <summary>
        /// Binds to rootDSE first, so it can read defaultNamingContext, then points the same entry
        /// at the template object. Because the path is changed on the same object, the user name
        /// and password set here also apply to the template bind.
        /// </summary>
        private DirectoryEntry createDirectoryEntry(string templateName)
        {
            string searchPath = "";
            try
            {
                DirectoryEntry rootDseSearcher = new DirectoryEntry("LDAP://" + getLocalDomainName() + "/rootDSE");

                // Without a stored credential the entry keeps no explicit user name, so the bind
                // uses the current process identity.
                if (CredentialStore.HaveCredential(m_credentialName))
                {
                    rootDseSearcher.Username = CredentialStore.GetUsername(m_credentialName);
                    rootDseSearcher.Password = CredentialStore.GetPassword(m_credentialName);
                }

                searchPath = "LDAP://CN=" + templateName + ",CN=Certificate Templates,CN=Public Key Services,CN=Services,CN=Configuration," + rootDseSearcher.Properties["defaultNamingContext"].Value;
                rootDseSearcher.Path = searchPath;      
                rootDseSearcher.AuthenticationType = AuthenticationTypes.Secure;
                return rootDseSearcher;

            }
            catch (Exception e)
            {
                string errStr = "There was an error connecting to the directory. Ensure the permissions and details for the account being used are correct and the domain is contactable. ";
                // searchPath stays empty if the failure happened before the path was built, so the
                // path is only reported once it exists.
                if (searchPath.Length > 0)
                {
                    errStr += " Path queried: " + searchPath;
                }
                errStr += e.Message;
                throw new Exception(errStr);
            }
        }

        /// <summary>
        /// Escapes the characters that are special in an LDAP search filter value into their
        /// backslash-hex form, so a template name cannot change the filter. For example, "a*(b)"
        /// becomes "a\2a\28b\29". Null is returned unchanged, and every other character passes
        /// through as is.
        /// </summary>
        private static string escapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return value;
            }
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }
        
        /// <summary>
        /// The searcher is rooted at the template's own entry and filters on cn, so at most the
        /// template itself is expected to match. Any failure, including the not-found exception
        /// thrown below, leaves as a new Exception that carries only the inner message.
        /// </summary>
        public AdcsTemplateDetails getTemplateDetails(string templateName)
        {
            try
            {
                var returnDictionary = new Dictionary<string, List<string>>();

                DirectorySearcher ds = new DirectorySearcher(createDirectoryEntry(templateName));
                ds.Filter = "(cn=" + escapeLdapFilterValue(templateName) + ")";
                SearchResult sr = ds.FindOne();

                if (sr != null)
                {
                    ResultPropertyCollection properties = sr.Properties;

                    foreach (string property in properties.PropertyNames)
                    {
                        // Multi-valued attributes keep every value, in the order returned, under
                        // one key.
                        foreach (Object value in properties[property])
                        {
                            List<string> currValues;
                            if (!returnDictionary.TryGetValue(property, out currValues))
                            {
                                currValues = new List<string>();
                                returnDictionary.Add(property, currValues);
                            }
                            var s = value.ToString();
                            // Binary values are stored as Base64 so they fit the string
                            // dictionary. secondsFromBase64Filetime and templateHasKU decode them
                            // back with Convert.FromBase64String.
                            if (value.GetType() == typeof(Byte[]))
                            {
                                s = Convert.ToBase64String((Byte[])value);
                            }
                            currValues.Add(s);
                        }
                    }
                    return new AdcsTemplateDetails(returnDictionary);
                }
                else
                {
                    throw new Exception("Could not retrieve the information for template " + templateName + ". Check the template exists and the spelling is correct.");
                }
            }
            catch (Exception ex)
            {
               throw new Exception("There was a problem retrieving the information for template " + templateName + ". Check the template exists and the spelling is correct. " + ex.Message);
            }
        }

        /// <summary>
        /// Template periods are stored as a negative count of 100-nanosecond ticks. Negating and
        /// dividing by 10^7 gives seconds: for example, -315360000000000 gives 31536000, which is
        /// one 365-day year. A decoded value shorter than 8 bytes makes BitConverter throw.
        /// </summary>
        private Int64 secondsFromBase64Filetime(String b64Filetime)
        {
            Byte[] filetimeBytes = Convert.FromBase64String(b64Filetime);
            Int64 fileTimeInt = BitConverter.ToInt64(filetimeBytes, 0);

            //For pki time period, signed negative int
            fileTimeInt = (fileTimeInt * (-1)) / (10000000); //e7
            return fileTimeInt;
        }

        public Int64 getValidityPeriod(AdcsTemplateDetails templateDetails, TemplatePeriod intervalToReturn)
        {
            return getFiletimePeriod(templateDetails, TEMPLATE_PKI_EXPIRATION_PERIOD, intervalToReturn);
        }

        public Int64 getRenewalPeriod(AdcsTemplateDetails templateDetails, TemplatePeriod intervalToReturn)
        {
            return getFiletimePeriod(templateDetails, TEMPLATE_PKI_OVERLAP_PERIOD, intervalToReturn);
        }

        /// <summary>
        /// Only the first value of the property is used. With 31536000 seconds, HOURS gives 8760
        /// and YEARS gives 1. A six-week period of 3628800 seconds gives 1008 hours but 0 years,
        /// because integer division truncates. A missing property, an empty value list, or any
        /// decode error returns 0.
        /// </summary>
        private Int64 getFiletimePeriod(AdcsTemplateDetails templateDetails, string property, TemplatePeriod intervalToReturn)
        {
            try
            {
                var result = templateDetails.getValues(property);
                if (result == null)
                {
                    return 0;
                }
                else
                {
                    foreach(String s in result)
                    {
                        Int64 seconds = secondsFromBase64Filetime(s);
                        if (intervalToReturn == TemplatePeriod.HOURS)
                        {
                            return (seconds / 3600);
                        }
                        else if (intervalToReturn == TemplatePeriod.YEARS)
                        {
                            return (seconds / 31536000);
                        }
                        else // seconds
                        {
                            return seconds;
                        }
                    }
                    return 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// keyUsage is treated as a bit mask and tested against only the first decoded byte of each
        /// value. For example, mask 0x80 against byte 0xA0 gives true. Invalid Base64 or a value
        /// that decodes to no bytes ends in the catch and returns false.
        /// </summary>
        public bool templateHasKU(int keyUsage, AdcsTemplateDetails templateDetails)
        {
            try
            {
                var result = templateDetails.getValues(TEMPLATE_KEY_USAGE_STR);
                if (result == null)
                {
                    return false;
                }
                else
                {
                    foreach (String s in result)
                    {
                        Byte[] keyUsageBytes = Convert.FromBase64String(s);

                        if ((keyUsage & keyUsageBytes[0]) != 0)
                        {
                            return true;
                        }
                    }
                    return false;
                }

            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool templateHasAppPolicy(string oid, AdcsTemplateDetails templateDetails)
        {
            return templateHasEntry(TEMPLATE_APP_POLICY_STR, oid, templateDetails);
        }

        public bool templateHasEKU(string oid, AdcsTemplateDetails templateDetails)
        {
            return templateHasEntry(TEMPLATE_EKU_STR, oid, templateDetails);
        }

        /// <summary>
        /// Returns true if any value equals propertyValue under String.CompareTo, which is
        /// culture-sensitive and case-sensitive. A null propertyValue compares as unequal to every
        /// string, so the result is false. A missing property or any exception also gives false.
        /// </summary>
        private bool templateHasEntry(string propertyName, string propertyValue, AdcsTemplateDetails templateDetails)
        {
            try
            {
                var result = templateDetails.getValues(propertyName);
                if (result == null)
                {
                    return false;
                }
                else
                {
                    foreach (String s in result)
                    {
                        if (s.CompareTo(propertyValue) == 0)
                        {
                            return true;
                        }
                    }
                    return false;
                }

            }
            catch (Exception)
            {
                return false;
            }
        }
       

    }
    
}
