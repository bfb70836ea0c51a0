/*
 * Shown by UpdaterService while the update package downloads; SetProgress moves the bar and shows
 * the downloaded and total size in MB.
 */
using System.Windows;

namespace MitaRix;

public partial class DownloadProgressWindow : Window
{
    /// <summary>
    /// Centred on the owner when one is given.
    /// </summary>
    public DownloadProgressWindow(Window? owner)
    {
        InitializeComponent();
        if (owner is not null)
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    /// <summary>
    /// A total of zero or less leaves the bar where it is.
    /// </summary>
    public void SetProgress(long received, long total)
    {
        if (total <= 0)
        {
            return;
        }

        DownloadBar.Value = Math.Min(100, received * 100.0 / total);
        TxtProgress.Text = $"{received / 1048576.0:0.0} MB / {total / 1048576.0:0.0} MB";
    }
}
