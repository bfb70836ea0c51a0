/*
 * Shows the exit menu, whose Choice tells the caller to switch user, close the app or do nothing.
 * Only the two action buttons set DialogResult to true.
 */
using System.Windows;
using System.Windows.Input;

namespace MitaRix.CanteenPos;

/// <summary>Kantin POS çıkış menüsü: Kullanıcı Değiştir / Uygulamayı Kapat / Vazgeç.</summary>
public partial class CanteenExitMenuWindow : Window
{
    public CanteenExitChoice Choice { get; private set; } = CanteenExitChoice.None;

    public CanteenExitMenuWindow()
    {
        InitializeComponent();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window without touching Choice, so Choice stays None and ShowDialog
        // returns false, as it does with Vazgeç.
        if (e.Key == Key.Escape) Close();
    }

    private void OnSwitchUserClicked(object sender, RoutedEventArgs e)
    {
        Choice = CanteenExitChoice.SwitchUser;
        DialogResult = true;
        Close();
    }

    private void OnCloseAppClicked(object sender, RoutedEventArgs e)
    {
        Choice = CanteenExitChoice.CloseApp;
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Choice = CanteenExitChoice.None;
        DialogResult = false;
        Close();
    }
}
