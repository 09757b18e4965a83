/*
 * Checks a distributor for a product update and installs it into the product folder.
 * CheckForUpdate must run first: it downloads and parses update.txt, keeps its raw text, then
 * picks EngineUpdateFound, UpdateNotFound or UpdateFound and raises it if anyone subscribed.
 * Files, DownloadFile and Install then fetch the listed files into memory and write them, followed
 * by the listing. Every download passes through Download's retry loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using SelroRex.Configuration;
using SyteVia.Common;
using SyteVia.Common.Communication;

namespace SyteVia.ClientUpdater.Library
{
  /// <summary>
  /// Reads DistributorURL + ProductName/update.txt ("EngineVersion=", "Files=a;b") and installs the
  /// listed files, which stand beside it, into the product's folder.
  /// </summary>
  public class UpdateManager : IDisposable
  {
    private const string UpdateFileName = "update.txt";
    private readonly DFFConfig p_config;
    private readonly WebClient p_webClient = new WebClient();
    private readonly List<KeyValuePair<string, byte[]>> p_downloads = new List<KeyValuePair<string, byte[]>>();
    private string p_updateText;
    private Dictionary<string, string> p_update;

    public UpdateManager(DFFConfig config)
    {
      p_config = config;
    }

    public event EventHandler UpdateFound;
    public event EventHandler UpdateNotFound;
    public event EventHandler EngineUpdateFound;
    public event RetryEventHandler Retry;

    public string[] Files
    {
      get { return p_update["Files"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries); }
    }

    private string InstalledUpdateFilePath
    {
      get { return Path.Combine(p_config.ProductFolder, UpdateFileName); }
    }

    public void CheckForUpdate()
    {
      // The raw text is kept because Install saves it unchanged and the next check compares
      // against it.
      p_updateText = Encoding.UTF8.GetString(Download(UpdateFileName));
      p_update = IOUtility.ParseKeyValues(p_updateText);
      Version engineVersion = new Version(p_update["EngineVersion"]);
      EventHandler handler;
      // This is checked first, so a newer engine wins even when the listing matches the installed
      // one; "99.0" exceeds any assembly version below major 99.
      if (engineVersion > typeof(UpdateManager).Assembly.GetName().Version)
      {
        handler = EngineUpdateFound;
      }
      else if (File.Exists(InstalledUpdateFilePath) && File.ReadAllText(InstalledUpdateFilePath) == p_updateText)
      {
        // The listing is up to date only when the saved update.txt text equals the downloaded text
        // exactly; any change, even whitespace, counts as an update.
        handler = UpdateNotFound;
      }
      else
      {
        handler = UpdateFound;
      }
      if (handler != null)
      {
        handler(this, EventArgs.Empty);
      }
    }

    public void DownloadFile(string fileName)
    {
      p_downloads.Add(new KeyValuePair<string, byte[]>(fileName, Download(fileName)));
    }

    /// <summary>
    /// Writes the downloaded files, then update.txt. A failure is kept by UpdateLibrary, not thrown.
    /// </summary>
    public void Install()
    {
      try
      {
        foreach (KeyValuePair<string, byte[]> download in p_downloads)
        {
          File.WriteAllBytes(Path.Combine(p_config.ProductFolder, download.Key), download.Value);
        }
        // The listing is written only after every file, so a failed install leaves no marker and
        // the next check finds the update again.
        File.WriteAllText(InstalledUpdateFilePath, p_updateText);
      }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
      {
        UpdateLibrary.ExceptionOcurred = ex;
      }
    }

    private byte[] Download(string fileName)
    {
      while (true)
      {
        try
        {
          return p_webClient.DownloadData(p_config.DistributorURL + p_config.ProductName + "/" + fileName);
        }
        catch (WebException ex)
        {
          RetryEventArgs e = new RetryEventArgs(ex);
          if (Retry != null)
          {
            Retry(this, e);
          }
          // With no handler, or none setting Retry, the original exception is rethrown; the loop
          // itself never gives up.
          if (!e.Retry)
          {
            throw;
          }
        }
      }
    }

    public void Dispose()
    {
      p_webClient.Dispose();
    }
  }
}
