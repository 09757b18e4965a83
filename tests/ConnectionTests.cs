/*
 * Drives UpdateManager's download retries against a local HTTP listener and an openssl TLS server.
 * The first test keeps the listener stopped so three connection failures go through
 * ClientRetryManager's silent retries before it starts. The second shows a failure is thrown after
 * a single Retry event when no handler sets Retry. The third checks that a self-signed certificate
 * is rejected.
 */
using System.Diagnostics;
using System.Net;
using SelroRex.Configuration;
using SyteVia.ClientUpdater.Library;
using SyteVia.Common.Client;
using SyteVia.Common.Communication;
using Xunit;

namespace SyteVia.ClientUpdater.Tests
{
  /// <summary>
  /// The update check's connection, with the classes joined as the updater joins them.
  /// </summary>
  public class ConnectionTests
  {
    [Fact]
    public void UnreachableServerIsRetriedSilentlyUntilItAnswers()
    {
      using (UpdateServer server = new UpdateServer())
      using (Updater updater = new Updater(server.Url))
      using (UpdateManager manager = new UpdateManager(DFFConfig.Load(updater.DatPath)))
      {
        ClientRetryManager retryManager = new ClientRetryManager("Tests", "Product");
        int retries = 0;
        bool updateFound = false;
        manager.UpdateFound += delegate { updateFound = true; };
        manager.Retry += (sender, e) =>
        {
          Assert.True(retryManager.AutoRetryAndShowMessage(e));
          // Starting the server on the third retry makes the fourth attempt succeed; a fourth
          // failure would make AutoRetryAndShowMessage open a message box.
          if (++retries == 3)
          {
            server.Start();
          }
        };
        manager.CheckForUpdate();
        Assert.Equal(3, retries);
        Assert.True(updateFound);
      }
    }

    [Fact]
    public void FailedDownloadIsThrownWhereNoHandlerAsksForARetry()
    {
      using (UpdateServer server = new UpdateServer())
      using (Updater updater = new Updater(server.Url))
      using (UpdateManager manager = new UpdateManager(DFFConfig.Load(updater.DatPath)))
      {
        int retries = 0;
        manager.Retry += delegate { retries++; };
        // The listener was never started, so the connection fails; the handler leaves Retry false,
        // so the WebException escapes.
        Assert.Throws<WebException>(() => manager.CheckForUpdate());
        Assert.Equal(1, retries);
      }
    }

    [Fact]
    public void ServerCertificateWithPolicyErrorsFailsTheCheck()
    {
      int port = UpdateServer.FreePort();
      using (Updater updater = new Updater("https://127.0.0.1:" + port + "/"))
      using (UpdateManager manager = new UpdateManager(DFFConfig.Load(updater.DatPath)))
      {
        Openssl(updater.TempFolder, "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 1 -keyout key.pem -out cert.pem").WaitForExit();
        using (Process server = Openssl(updater.TempFolder, "s_server -accept " + port + " -cert cert.pem -key key.pem -www"))
        {
          try
          {
            string line;
            // Waits for the ACCEPT line that s_server prints once it listens; null means it
            // exited.
            while ((line = server.StandardOutput.ReadLine()) != null && line != "ACCEPT")
            {
            }
            // ServicePointManager's callback is process-wide, so it also applies to other requests
            // in the test run.
            ServicePointManager.ServerCertificateValidationCallback = WebservicesCertficateValidation.ValidateServerCertificate;
            WebException error = Assert.Throws<WebException>(() => manager.CheckForUpdate());
            Assert.Equal(WebExceptionStatus.TrustFailure, error.Status);
          }
          finally
          {
            server.Kill();
          }
        }
      }
    }

    private static Process Openssl(string folder, string arguments)
    {
      return Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
    }
  }
}
