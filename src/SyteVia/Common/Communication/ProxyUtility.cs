using System.Net;

namespace SyteVia.Common.Communication
{
  public static class ProxyUtility
  {
    public static bool SetProxy(ProxySettings settings)
    {
      if (string.IsNullOrEmpty(settings.Address))
      {
        return false;
      }
      WebRequest.DefaultWebProxy = new WebProxy(settings.Address);
      return true;
    }

    /// <summary>
    /// An empty address takes the system's proxy; null credentials take the default ones.
    /// </summary>
    public static bool SetDefaultProxy(string address, ICredentials credentials)
    {
      IWebProxy proxy = string.IsNullOrEmpty(address) ? WebRequest.GetSystemWebProxy() : new WebProxy(address);
      proxy.Credentials = credentials ?? CredentialCache.DefaultCredentials;
      WebRequest.DefaultWebProxy = proxy;
      return true;
    }
  }
}
