/*
 * Accepts a server certificate only when the handshake reported no policy error, such as a name
 * mismatch or untrusted chain.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace SyteVia.Common.Communication
{
  public static class WebservicesCertficateValidation
  {
    public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      return sslPolicyErrors == SslPolicyErrors.None;
    }
  }
}
