using System;
using System.IO;

namespace SyteVia.ClientUpdater.Library
{
  /// <summary>
  /// Keeps an exception of the last install in a file until the next start reports it.
  /// </summary>
  public static class UpdateLibrary
  {
    public static string LogFilePath
    {
      get { return Path.Combine(Path.GetTempPath(), "SyteVia.ClientUpdater.UpdateLibrary.log"); }
    }

    public static Exception ExceptionOcurred
    {
      get { return File.Exists(LogFilePath) ? new Exception(File.ReadAllText(LogFilePath)) : null; }
      set { File.WriteAllText(LogFilePath, value.ToString()); }
    }
  }
}
