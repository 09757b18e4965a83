/*
 * Sets up one isolated updater run under a fresh root folder holding the product folder, a temp
 * folder and a home folder. Run starts the updater under mono with TMPDIR and HOME pointed there,
 * so its logs and proxy settings land in paths this class exposes. Dispose deletes the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using SyteVia.ClientUpdater.Library;

namespace SyteVia.ClientUpdater.Tests
{
  /// <summary>
  /// A product folder with client.dat, and the built updater run on it under mono with a temp folder
  /// and home of its own.
  /// </summary>
  internal sealed class Updater : IDisposable
  {
    private readonly string p_root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));

    public Updater(string distributorUrl)
    {
      Directory.CreateDirectory(ProductFile(""));
      Directory.CreateDirectory(TempFolder);
      // DistributorName and ProductName match the application data path segments used by
      // ProxySettingsPath.
      File.WriteAllText(DatPath, "DistributorName=Tests\nDistributorURL=" + distributorUrl + "\nProductName=Product\n");
    }

    public string DatPath
    {
      get { return ProductFile("client.dat"); }
    }

    public string TempFolder
    {
      get { return Path.Combine(p_root, "tmp"); }
    }

    public string ExceptionLog
    {
      get { return Path.Combine(TempFolder, "SyteVia.Exceptions.log"); }
    }

    public string ProxySettingsPath
    {
      // Under mono, ApplicationData resolves to $XDG_CONFIG_HOME or $HOME/.config; Run removes
      // XDG_CONFIG_HOME so this path is used.
      get { return Path.Combine(p_root, "home", ".config", "Tests", "Product", "ProxySettings.txt"); }
    }

    public string ProductFile(string name)
    {
      return Path.Combine(p_root, "product", name);
    }

    public void SaveProxySettings(string address)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(ProxySettingsPath));
      File.WriteAllText(ProxySettingsPath, "IsActive=True\nAddress=" + address + "\n");
    }

    public int Run()
    {
      ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", typeof(UpdateManager).Assembly.Location, DatPath)) { UseShellExecute = false };
      start.EnvironmentVariables["TMPDIR"] = TempFolder;
      start.EnvironmentVariables["HOME"] = Path.Combine(p_root, "home");
      start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
      using (Process process = Process.Start(start))
      {
        // A run that does not exit within 60 seconds is killed and fails the test instead of
        // hanging.
        if (!process.WaitForExit(60000))
        {
          process.Kill();
          throw new TimeoutException("The updater still runs, probably showing a message box.");
        }
        return process.ExitCode;
      }
    }

    public void Dispose()
    {
      Directory.Delete(p_root, true);
    }
  }
}
