using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop;

internal static class TransportTrust
{
    /// <summary>
    /// Missing certificates and name mismatches are always rejected; chain errors are accepted only
    /// for the pinned certificate.
    /// </summary>
    public static bool Accept(X509Certificate? certificate,SslPolicyErrors errors)
    {
        if(certificate is null||(errors&(SslPolicyErrors.RemoteCertificateNotAvailable|SslPolicyErrors.RemoteCertificateNameMismatch))!=0)return false;
        using(X509Certificate2 c=new(certificate))
        {
            // Validity dates are checked here too, since a pinned certificate bypasses the normal
            // chain checks.
            if(DateTime.UtcNow<c.NotBefore.ToUniversalTime()||DateTime.UtcNow>c.NotAfter.ToUniversalTime())return false;
            return errors==SslPolicyErrors.None||SecureChannel.IsPinnedCertificate(certificate,"0ACFF7F7A59F2BF612B51800129FD6AB8CF1D3035FF4FB7083A5BECE2EFD4ACB");
        }
    }
}
