using System;
using System.Windows.Forms;

namespace SyteVia.Common.Client
{
  public static class ClientUtility
  {
    /// <summary>
    /// Waits for a debugger to be attached where SYTEVIA_DEBUG_PAUSE names this program.
    /// </summary>
    public static void PauseForDebugRequested(string name)
    {
      if (Environment.GetEnvironmentVariable("SYTEVIA_DEBUG_PAUSE") == name)
      {
        MessageBox.Show(string.Format("Attach a debugger to {0} now, then click OK.", name), name);
      }
    }
  }
}
