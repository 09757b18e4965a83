/*
 * Runs a single instance of a Windows Forms client updater that checks for an update and opens a
 * download form when one is found. Main first reports and clears any exception recorded by
 * UpdateLibrary, then takes a session-local mutex. It loads configuration from a .dat argument,
 * sets up the web proxy and certificate validation, and calls UpdateManager.CheckForUpdate. The
 * UpdateFound handler sets the shared _updateFound flag, which Main reads once the check returns.
 * The config, proxy and retry manager are kept in static fields that are filled on first use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

using System.Threading;
using System.Net;
using System.Net.Security;
using SelroRex.Configuration;
using SyteVia.ClientUpdater.Library;
using SyteVia.Common;
using SyteVia.Common.Communication;
using SyteVia.Common.Client;
using SyteVia.Common.Windows.ClientUpdate;
using SyteVia.DriverDetective;
using SyteVia.DriverDetective.ExceptionLogging;

namespace SyteVia.ClientUpdater
{
  internal static class UpdateLauncher
  {
    /// <summary>
    /// Only the UpdateFound handler sets this, and Main reads it right after CheckForUpdate
    /// returns, so only events raised before that return can open the download form.
    /// </summary>
    private static bool _updateFound = false;
    private static IWebProxy p_webProxy;
    /// <summary>
    /// Filled either by Main from a .dat argument or lazily from DFFConfig.Instance by the Config
    /// property.
    /// </summary>
    private static DFFConfig p_config = null;
    private static Predicate<string> p_isStandaloneMatch;
    private static bool p_isStandalone = false;
    private static ClientRetryManager p_retryManager;

    private static IWebProxy WebProxy
    {
      get { return p_webProxy; }
      set { p_webProxy = value; }
    }
    private static DFFConfig Config
    {
      get
      {
        // Only a non-null instance is cached. While DFFConfig.Instance is null, every access looks
        // it up again and IsConfigLoaded stays false.
        if (p_config == null)
        {
          p_config = DFFConfig.Instance;
        }
        return p_config;
      }
    }

    private static bool IsConfigLoaded
    {
      get { return Config != null; }
    }

    private static string DistributorName
    {
      get
      {
        // Returns an empty string without config; RetryManager treats that as too little to build
        // a manager.
        if (IsConfigLoaded)
        {
          return Config.DistributorName;
        }
        else
        {
          return string.Empty;
        }
      }
    }

    private static string DistributorURL
    {
      get
      {
        if (IsConfigLoaded)
        {
          return Config.DistributorURL;
        }
        else
        {
          return string.Empty;
        }
      }
    }

    private static string MyProductName
    {
      get
      {
        if (IsConfigLoaded)
        {
          return Config.ProductName;
        }
        else
        {
          return string.Empty;
        }
      }
    }

    private static ClientRetryManager RetryManager
    {
      get
      {
        // Built once both names are non-empty; until then this returns null and the build is
        // attempted again on the next access.
        if (p_retryManager == null)
        {
          if (!string.IsNullOrEmpty(DistributorName) && !string.IsNullOrEmpty(MyProductName))
          {
            p_retryManager = new ClientRetryManager(DistributorName, MyProductName);
          }
        }
        return p_retryManager;
      }
    }

    private static bool IsThereARetryManager
    {
      get { return RetryManager != null; }
    }

    public static bool IsStandalone
    {
      get { return p_isStandalone; }
      private set { p_isStandalone = value; }
    }

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      FileInfo configFileInfo;
      ProxySettings proxySettings;
      bool parseSucessful = false;

      // Runs before the mutex, so a second copy also reaches this pause.
      ClientUtility.PauseForDebugRequested("Client Updater");

      TryRunClientPruneLogFunctionality();

      bool isNewInstance = false;
      // The mutex is named after the process and is local to the session. A second copy ends
      // without checking.
      using (Mutex mutex = new Mutex(true, string.Format("Local\\{0}", Process.GetCurrentProcess().ProcessName), out isNewInstance))
      {
        // A second copy exits without checking and leaves the exit code untouched.
        if (!isNewInstance)
          return;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
        string[] args = null;
        // The arguments include the executable path, which is skipped unless it happens to be an
        // existing .dat file.
        GetCommandLineArguments(out args);

        if (args != null && args.Length > 0)
        {
          foreach (var arg in args)
          {
            configFileInfo = IOUtility.GetFileInfoFromString(arg);
            if (configFileInfo != null)
            {
              if (string.Compare(configFileInfo.Extension, ".dat", true) == 0 && configFileInfo.Exists)
              {
                // Each existing .dat argument replaces the config loaded before it, so with two
                // such files the last one wins.
                p_config = DFFConfig.Load(configFileInfo.FullName);
                p_config.SetAsSingletonInstance();
              }
            }
          }
        }

        if (p_isStandaloneMatch == null)
        {
          p_isStandaloneMatch = new Predicate<string>(IsStandaloneMatch);
        }
        // Standalone mode needs an argument exactly equal to "/standalone"; the comparison is
        // case-sensitive.
        p_isStandalone = !string.IsNullOrEmpty(Array.Find<string>(args, p_isStandaloneMatch));

        try
        {
          // Proxy settings are loaded only if config exists and no settings instance is present
          // yet.
          if (IsConfigLoaded)
          {
            if (ProxySettings.Instance == null)
            {
              ProxySettings.Load(DistributorName, MyProductName);
            }
          }

          proxySettings = ProxySettings.Instance;
          if (proxySettings != null)
          {
            parseSucessful = false;
            // Records the system default proxy before any saved settings are applied.
            WebProxy = WebRequest.DefaultWebProxy;

            if (proxySettings.IsActive)
            {
              try
              {
                if (TrySetProxyConfiguration(proxySettings))
                {
                  parseSucessful = true;
                }
              }
              catch
              {
                // If applying the saved proxy throws, the settings are switched off and saved, so
                // later runs skip them; save errors are ignored. A plain false result leaves them
                // active.
                try
                {
                  proxySettings.IsActive = false;
                  proxySettings.Save();
                }
                catch { }
              }
            }

            // Falls back to the default proxy when the saved settings are inactive, returned false
            // or threw.
            if (!parseSucessful)
            {
              try
              {
                if (VerifyDefaultWebProxy())
                {
                  parseSucessful = true;
                }
              }
              catch { }
            }
          }
        }
        catch { }

        // Sets the process-wide limit on concurrent connections per host to 6.
        ServicePointManager.DefaultConnectionLimit = 6;


        // Replaces certificate validation for every HTTPS request in the process.
        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(WebservicesCertficateValidation.ValidateServerCertificate);

        _updateFound = false;
        try
        {
          using (UpdateManager updatemanager = new UpdateManager(Config))
          {
            updatemanager.UpdateFound += new EventHandler(updatemanager_UpdateFound);
            updatemanager.UpdateNotFound += new EventHandler(updatemanager_UpdateNotFound);
            updatemanager.EngineUpdateFound += new EventHandler(updatemanager_EngineUpdateFound);
            updatemanager.Retry += new RetryEventHandler(updatemanager_Retry);
            updatemanager.CheckForUpdate();

            if (_updateFound)
            {
              using (UpdateDownload updr = new UpdateDownload(updatemanager))
              {
                Application.Run(updr);
              }
            }
            else if (IsStandalone)
            {
              // Only standalone runs report "up to date"; otherwise no update means a silent exit.
              System.Windows.Forms.MessageBox.Show(string.Format("{0} is up to date.  No update is required at this time.", MyProductName), MyProductName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
          }
        }
        catch (Exception ex)
        {
          ExceptionUtility.HandleException(ex, "Client");
          // Marks the run as failed for whatever process started the updater.
          Environment.ExitCode = (int)ClientUpdaterExitCode.FatalExceptionOccurred;
        }
      }
    }

    private static void updatemanager_Retry(object sender, RetryEventArgs e)
    {
      // Without distributor and product names there is no manager, and the retry request is
      // ignored.
      if (!IsThereARetryManager)
        return;

      if (RetryManager.AutoRetryAndShowMessage(e))
        return;

      // Exits the message loop when the manager declines to retry automatically.
      Application.Exit();
    }

    static void updatemanager_EngineUpdateFound(object sender, EventArgs e)
    {
      // An engine update is never processed here; raising this event ends in an exception.
      throw new InvalidProgramException("UpdateManager EngineUpdateFound but not handled");
    }

    static void updatemanager_UpdateFound(object sender, EventArgs e)
    {
      _updateFound = true;
    }

    static void updatemanager_UpdateNotFound(object sender, EventArgs e)
    {
      //Do Nothing
      return;
    }

    /// <summary>
    /// Catches unhandled exceptions on the UI thread, tags them with ThreadException=Yes and marks
    /// the exit code as fatal.
    /// </summary>
    static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
    {
      ClientUtility.PauseForDebugRequested("Client Updater");

      ExtendedPropertyCollection extendedPropertyCollection = new ExtendedPropertyCollection();
      extendedPropertyCollection.Add("ThreadException", "Yes");
      ExceptionUtility.HandleException(e.Exception, "Client", extendedPropertyCollection);
      Environment.ExitCode = (int)ClientUpdaterExitCode.FatalExceptionOccurred;
    }

    private static void GetCommandLineArguments(out string[] args)
    {
      args = System.Environment.GetCommandLineArgs();
    }

    /// <summary>
    /// Reports an exception recorded by UpdateLibrary and then deletes its log file. Any error in
    /// this step is swallowed so that startup continues.
    /// </summary>
    static void TryRunClientPruneLogFunctionality()
    {
      try
      {
        Exception ex = UpdateLibrary.ExceptionOcurred;
        if (ex != null)
        {
          ExceptionUtility.HandleException(ex, "Other");
          IOUtility.FileDelete(UpdateLibrary.LogFilePath);
        }
      }
      #pragma warning disable 168
      catch (Exception ex)
      {
        #pragma warning restore 168
      }
    }

    private static bool VerifyDefaultWebProxy()
    {
      // Used when the saved proxy settings are inactive or could not be applied.
      return ProxyUtility.SetDefaultProxy(string.Empty, null);
    }

    private static bool TrySetProxyConfiguration(ProxySettings settings)
    {      
      return ProxyUtility.SetProxy(settings);
    }

    private static bool IsStandaloneMatch(string s)
    {
      // Uses ordinal equality, so "/Standalone" or "-standalone" does not match.
      return s == "/standalone";
    }
  }
}
