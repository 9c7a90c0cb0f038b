// Stand-in for Windows' CERTCLILib COM interop (the CA client): each call is answered by the
// CertSrv stand-in CA in CertificationAuthority.cs.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using CertSrv;

namespace CERTCLILib
{
    public class CCertConfig
    {
        public string GetConfig(int Flags)
        {
            return CertificationAuthority.FirstConfig();
        }
    }

    public class CCertRequest
    {
        private const int CR_OUT_CHAIN = 0x100;
        private CertificationAuthority ca;
        private Request last;

        public int Submit(int Flags, string strRequest, string strAttributes, string strConfig)
        {
            ca = CertificationAuthority.Open(strConfig);
            // Attributes are "name:value" pairs, one a line.
            string template = (strAttributes ?? "").Split('\n')
                .Where(a => a.StartsWith("CertificateTemplate:", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring(a.IndexOf(':') + 1).Trim()).FirstOrDefault() ?? "";
            last = ca.Submit(strRequest, template);
            return last.Disposition;
        }

        public int RetrievePending(int RequestId, string strConfig)
        {
            ca = CertificationAuthority.Open(strConfig);
            last = ca.Load(RequestId);
            return last.Disposition;
        }

        public string GetDispositionMessage()
        {
            return last.Message;
        }

        public int GetRequestId()
        {
            return last.Id;
        }

        public int GetLastStatus()
        {
            return last.Status;
        }

        public string GetCertificate(int Flags)
        {
            if (last == null || last.Certificate == null)
            {
                throw new COMException("There is no certificate for this request.", unchecked((int)0x80094004));
            }
            return (Flags & CR_OUT_CHAIN) != 0 ? ca.Chain(last.Certificate) : Convert.ToBase64String(last.Certificate);
        }

        public object GetCAProperty(string strConfig, int PropId, int PropIndex, int PropType, int Flags)
        {
            return CertificationAuthority.Open(strConfig).GetProperty(PropId);
        }
    }
}
