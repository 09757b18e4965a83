/*
 * Holds one product's saved proxy choice in a key=value file under the user's application data
 * folder. Load replaces the shared Instance each time; with no file it stays inactive with a null
 * Address. Save writes the two keys Load reads.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SyteVia.Common.Communication
{
  public class ProxySettings
  {
    private string p_filePath;

    public static ProxySettings Instance { get; private set; }

    public bool IsActive { get; set; }

    public string Address { get; private set; }

    /// <summary>
    /// Reads the settings saved for this distributor and product; inactive ones where none are saved.
    /// </summary>
    public static void Load(string distributorName, string productName)
    {
      ProxySettings settings = new ProxySettings();
      settings.p_filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), distributorName, productName, "ProxySettings.txt");
      if (File.Exists(settings.p_filePath))
      {
        Dictionary<string, string> values = IOUtility.ParseKeyValues(File.ReadAllText(settings.p_filePath));
        // bool.Parse accepts only true or false, case ignored, so the "True"/"False" text Save
        // writes parses back; a missing key throws KeyNotFoundException.
        settings.IsActive = bool.Parse(values["IsActive"]);
        settings.Address = values["Address"];
      }
      Instance = settings;
    }

    public void Save()
    {
      Directory.CreateDirectory(Path.GetDirectoryName(p_filePath));
      File.WriteAllText(p_filePath, string.Format("IsActive={0}\nAddress={1}\n", IsActive, Address));
    }
  }
}
