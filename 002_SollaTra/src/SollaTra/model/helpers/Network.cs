using System;
using System.Net;
using System.Net.Sockets;

namespace SollaTra.model.helpers
{
    public class Network
    {
        public static string GetFQDN()
        {
            // DomainName is empty on hosts that are not in a domain, and then the host name is
            // returned as it is.
            var domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            var hostName = Dns.GetHostName();

            if (domainName != null && domainName.Length > 0)
            {
                domainName = "." + domainName;
            }
            // Stops the domain being added twice when the host name already contains it. With an
            // empty domain, EndsWith is true.
            if (!hostName.EndsWith(domainName)) 
            {  // if hostname does not already include domain name
                hostName += domainName;   // add the domain name part
            }

            return hostName;                   // return the fully qualified name
        }
    }
}
