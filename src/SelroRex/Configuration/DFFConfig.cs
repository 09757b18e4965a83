/*
 * Loads a product's key=value configuration file; the product folder is the directory holding that
 * file. Each name property throws KeyNotFoundException when its key is absent. Instance stays null
 * until SetAsSingletonInstance is called on a loaded config.
 */
using System.Collections.Generic;
using System.IO;
using SyteVia.Common;

namespace SelroRex.Configuration
{
  public class DFFConfig
  {
    private Dictionary<string, string> p_values;

    public static DFFConfig Instance { get; private set; }

    public string DistributorName
    {
      get { return p_values["DistributorName"]; }
    }

    public string DistributorURL
    {
      get { return p_values["DistributorURL"]; }
    }

    public string ProductName
    {
      get { return p_values["ProductName"]; }
    }

    public string ProductFolder { get; private set; }

    public static DFFConfig Load(string path)
    {
      DFFConfig config = new DFFConfig();
      config.p_values = IOUtility.ParseKeyValues(File.ReadAllText(path));
      config.ProductFolder = Path.GetDirectoryName(path);
      return config;
    }

    public void SetAsSingletonInstance()
    {
      Instance = this;
    }
  }
}
