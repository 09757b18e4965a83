/*
 * Window that downloads each listed file and installs them while showing progress, starting once
 * the form is visible. It closes itself even when a download throws.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SyteVia.ClientUpdater.Library;

namespace SyteVia.Common.Windows.ClientUpdate
{
  public class UpdateDownload : Form
  {
    private readonly UpdateManager p_updateManager;
    private readonly ProgressBar p_progressBar = new ProgressBar();

    public UpdateDownload(UpdateManager updateManager)
    {
      p_updateManager = updateManager;
      Text = "Downloading update";
      ClientSize = new Size(320, 40);
      p_progressBar.SetBounds(10, 10, 300, 20);
      Controls.Add(p_progressBar);
    }

    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);
      try
      {
        string[] files = p_updateManager.Files;
        p_progressBar.Maximum = files.Length;
        foreach (string file in files)
        {
          p_updateManager.DownloadFile(file);
          p_progressBar.Value++;
          // The loop runs on the UI thread, so Refresh repaints the bar between blocking
          // downloads.
          Refresh();
        }
        p_updateManager.Install();
      }
      finally
      {
        Close();
      }
    }
  }
}
