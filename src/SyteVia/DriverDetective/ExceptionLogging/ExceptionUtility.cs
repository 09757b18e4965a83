/*
 * Writes exception reports as plain text entries appended to one log in the temp folder, so
 * reports from successive runs accumulate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyteVia.DriverDetective.ExceptionLogging
{
  public class ExtendedPropertyCollection : Dictionary<string, string>
  {
  }

  public static class ExceptionUtility
  {
    public static void HandleException(Exception ex, string category)
    {
      HandleException(ex, category, new ExtendedPropertyCollection());
    }

    /// <summary>
    /// Appends the exception to SyteVia.Exceptions.log in the system temp folder.
    /// </summary>
    public static void HandleException(Exception ex, string category, ExtendedPropertyCollection properties)
    {
      StringBuilder entry = new StringBuilder();
      // Each entry starts with a UTC timestamp and the category, then one Key=Value line per
      // property, then the full exception text.
      entry.AppendLine(string.Format("{0:u} Category={1}", DateTime.UtcNow, category));
      foreach (KeyValuePair<string, string> property in properties)
      {
        entry.AppendLine(property.Key + "=" + property.Value);
      }
      entry.AppendLine(ex.ToString());
      File.AppendAllText(Path.Combine(Path.GetTempPath(), "SyteVia.Exceptions.log"), entry.ToString());
    }
  }
}
