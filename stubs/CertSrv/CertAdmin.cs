// Stand-in for Windows' CERTADMINLib COM interop (the CA admin): each call is answered by the
// CertSrv stand-in CA in CertificationAuthority.cs.
using System;
using CertSrv;

namespace CERTADMINLib
{
    public class CCertAdmin
    {
        public int ResubmitRequest(string strConfig, int RequestId)
        {
            return CertificationAuthority.Open(strConfig).Resubmit(RequestId);
        }

        public void RevokeCertificate(string strConfig, string strSerialNumber, int Reason, DateTime Date)
        {
            CertificationAuthority.Open(strConfig).Revoke(strSerialNumber, Reason, Date);
        }

        public object GetCAProperty(string strConfig, int PropId, int PropIndex, int PropType, int Flags)
        {
            return CertificationAuthority.Open(strConfig).GetProperty(PropId);
        }
    }
}
