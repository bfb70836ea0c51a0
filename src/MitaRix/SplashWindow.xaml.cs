/*
 * Shown while the school's page preloads. The page's "preload-progress" messages move its bar and
 * text through UpdateProgress; MainWindow closes it on "preload-complete".
 */
using System.Windows;

namespace MitaRix;

public partial class SplashWindow : Window
{
    public SplashWindow(string subdomain)
    {
        InitializeComponent();
        TxtSchool.Text = subdomain;
    }

    /// <summary>
    /// Percent is kept within 0–100.
    /// </summary>
    public void UpdateProgress(int percent, string text)
    {
        PreloadBar.Value = Math.Clamp(percent, 0, 100);
        TxtStatus.Text = text;
    }
}
