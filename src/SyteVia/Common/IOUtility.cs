/*
 * Small file helpers; ParseKeyValues is the shared reader for configuration, update listing and
 * proxy settings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SyteVia.Common
{
  public static class IOUtility
  {
    public static FileInfo GetFileInfoFromString(string path)
    {
      try
      {
        return new FileInfo(path);
      }
      catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
      {
        // Path text that FileInfo rejects, such as invalid characters or an overlong path, gives
        // null instead of an exception.
        return null;
      }
    }

    public static void FileDelete(string path)
    {
      File.Delete(path);
    }

    /// <summary>
    /// Reads "Key=Value" lines; lines without a key are skipped.
    /// </summary>
    public static Dictionary<string, string> ParseKeyValues(string text)
    {
      Dictionary<string, string> values = new Dictionary<string, string>();
      foreach (string line in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
      {
        int separator = line.IndexOf('=');
        if (separator > 0)
        {
          // The line splits at the first '=', so "A=b=c" gives key A with value "b=c"; a repeated
          // key keeps its last value.
          values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
        }
      }
      return values;
    }
  }
}
