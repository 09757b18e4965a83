/*
 * Answers Retry events by escalating with a per-instance failure count that never resets: failures
 * one to three only sleep, and from the fourth on, each failure reaches the proxy or prompt step.
 */
using System.Threading;
using System.Windows.Forms;
using SyteVia.ClientUpdater.Properties;
using SyteVia.Common.Communication;

namespace SyteVia.Common.Client
{
  public class ClientRetryManager
  {
    private const int SilentRetries = 3;
    private readonly string p_distributorName;
    private readonly string p_productName;
    private int p_failures;

    public ClientRetryManager(string distributorName, string productName)
    {
      p_distributorName = distributorName;
      p_productName = productName;
    }

    /// <summary>
    /// Retries the first failures after a second's wait, then drops an active saved proxy, then asks
    /// the user. Returns false where the user cancels.
    /// </summary>
    public bool AutoRetryAndShowMessage(RetryEventArgs e)
    {
      p_failures++;
      if (p_failures <= SilentRetries)
      {
        Thread.Sleep(1000);
      }
      else
      {
        // Settings are reloaded from disk on every escalated failure, so a proxy disabled here
        // reads back inactive next time and the user is prompted instead.
        ProxySettings.Load(p_distributorName, p_productName);
        ProxySettings settings = ProxySettings.Instance;
        if (settings.IsActive)
        {
          MessageBox.Show(Resources.ProxyConnectFailRevertDefaultMessage, Resources.ProxyConnectFail, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          settings.IsActive = false;
          settings.Save();
          // An empty address and null credentials switch back to the system proxy with default
          // credentials before the retry.
          ProxyUtility.SetDefaultProxy(string.Empty, null);
        }
        else if (MessageBox.Show(Resources.ConnectFailMessage, p_productName, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
        {
          return false;
        }
      }
      e.Retry = true;
      return true;
    }
  }
}
