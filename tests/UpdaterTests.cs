/*
 * End-to-end checks of the updater process against a local UpdateServer. They cover an install
 * followed by an up-to-date run, a newer engine ending in a fatal exit, an install failure
 * reported on the next run, a missing configuration, and proxy settings that either carry the
 * requests or are disabled.
 */
using System.IO;
using Xunit;

namespace SyteVia.ClientUpdater.Tests
{
  /// <summary>
  /// The built updater, run as a user runs it.
  /// </summary>
  public class UpdaterTests
  {
    [Fact]
    public void UpdateIsInstalledOnceThenFoundUpToDate()
    {
      using (UpdateServer server = new UpdateServer().Start())
      using (Updater updater = new Updater(server.Url))
      {
        Assert.Equal(0, updater.Run());
        Assert.Equal("one", File.ReadAllText(updater.ProductFile("one.txt")));
        Assert.Contains("Files=one.txt;two.txt", File.ReadAllText(updater.ProductFile("update.txt")));

        Assert.Equal(0, updater.Run());
        // There are four requests: update.txt, one.txt and two.txt on the first run, then only
        // update.txt once the saved listing matches.
        Assert.Equal(4, server.Requests);
      }
    }

    [Fact]
    public void NewerEngineIsAFatalClientError()
    {
      using (UpdateServer server = new UpdateServer("99.0").Start())
      using (Updater updater = new Updater(server.Url))
      {
        Assert.Equal((int)ClientUpdaterExitCode.FatalExceptionOccurred, updater.Run());
        string log = File.ReadAllText(updater.ExceptionLog);
        Assert.Contains("Category=Client", log);
        Assert.Contains("EngineUpdateFound", log);
        Assert.False(File.Exists(updater.ProductFile("update.txt")));
      }
    }

    [Fact]
    public void FailedInstallIsReportedAtTheNextStart()
    {
      using (UpdateServer server = new UpdateServer().Start())
      using (Updater updater = new Updater(server.Url))
      {
        string updateLibraryLog = Path.Combine(updater.TempFolder, "SyteVia.ClientUpdater.UpdateLibrary.log");
        // A directory named two.txt makes writing that file fail; Install keeps the exception in
        // UpdateLibrary's log, so the run still exits 0 and update.txt is not written.
        Directory.CreateDirectory(updater.ProductFile("two.txt"));
        Assert.Equal(0, updater.Run());
        Assert.False(File.Exists(updater.ProductFile("update.txt")));
        Assert.Contains("two.txt", File.ReadAllText(updateLibraryLog));

        Directory.Delete(updater.ProductFile("two.txt"));
        Assert.Equal(0, updater.Run());
        // The second run is expected to log the kept exception as Category=Other and remove
        // UpdateLibrary's log.
        Assert.Contains("Category=Other", File.ReadAllText(updater.ExceptionLog));
        Assert.False(File.Exists(updateLibraryLog));
      }
    }

    [Fact]
    public void MissingConfigurationIsAFatalError()
    {
      // The URL is never reached because the configuration file is deleted first.
      using (Updater updater = new Updater("http://127.0.0.1:1/"))
      {
        File.Delete(updater.DatPath);
        Assert.Equal((int)ClientUpdaterExitCode.FatalExceptionOccurred, updater.Run());
        Assert.Contains("Category=Client", File.ReadAllText(updater.ExceptionLog));
      }
    }

    [Fact]
    public void ActiveProxySettingsCarryTheCheck()
    {
      // The .invalid name never resolves, so the files can arrive only through the saved proxy,
      // which is this same server.
      using (UpdateServer proxy = new UpdateServer().Start())
      using (Updater updater = new Updater("http://updates.invalid/"))
      {
        updater.SaveProxySettings(proxy.Url);
        Assert.Equal(0, updater.Run());
        Assert.Equal("one", File.ReadAllText(updater.ProductFile("one.txt")));
      }
    }

    [Fact]
    public void MalformedProxyAddressIsSavedInactiveAndNotUsed()
    {
      using (UpdateServer server = new UpdateServer().Start())
      using (Updater updater = new Updater(server.Url))
      {
        // This address is not a valid URI; the run is expected to deactivate the setting and fetch
        // directly from the server.
        updater.SaveProxySettings("http://[bad");
        Assert.Equal(0, updater.Run());
        Assert.Contains("IsActive=False", File.ReadAllText(updater.ProxySettingsPath));
        Assert.True(File.Exists(updater.ProductFile("update.txt")));
      }
    }
  }
}
