/*
 * Lets the stored school code be replaced only when the service password matches. Save first
 * checks that the code is not blank, then compares the password. It then writes the new subdomain
 * with CustomUrl emptied, clears the canteen session and logs the change. Finally it closes with
 * NewSubdomain set and DialogResult true.
 */
using System.Windows;
using System.Windows.Input;

namespace MitaRix.CanteenPos;

public partial class CanteenChangeSchoolCodeWindow : Window
{
    private const string ServicePassword = "SERVICE_PASSWORD_PLACEHOLDER";

    public string? NewSubdomain { get; private set; }

    public CanteenChangeSchoolCodeWindow(string? currentSubdomain)
    {
        InitializeComponent();
        TxtSchoolCode.Text = currentSubdomain;
        Loaded += (_, _) => TxtServicePassword.Focus();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    /// <summary>
    /// Enter in either box runs the same save checks as the Kaydet button.
    /// </summary>
    private void OnFieldKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            OnSaveClicked(sender, e);
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        var password = TxtServicePassword.Password;
        var subdomain = TxtSchoolCode.Text.Trim();

        if (string.IsNullOrWhiteSpace(subdomain))
        {
            ShowStatus("Okul kodu boş olamaz.");
            return;
        }

        // The ordinal comparison is exact and case-sensitive. A mismatch clears and refocuses the
        // password box, so the password must be typed again, and leaves the config untouched.
        if (!string.Equals(password, ServicePassword, StringComparison.Ordinal))
        {
            ShowStatus("Servis şifresi hatalı.");
            TxtServicePassword.Clear();
            TxtServicePassword.Focus();
            return;
        }

        var cfg = ConfigService.Load();
        cfg.Subdomain = subdomain;
        cfg.CustomUrl = string.Empty;
        ConfigService.Save(cfg);
        CanteenSession.Clear();

        NewSubdomain = subdomain;
        KioskLogger.Info("canteen_pos_school_code_changed", "Kantin POS okul kodu servis şifresiyle değiştirildi.", new { newCode = subdomain });

        DialogResult = true;
        Close();
    }

    private void ShowStatus(string message)
    {
        TxtStatus.Text = message;
        StatusBox.Visibility = Visibility.Visible;
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
