/*
 * Backs the confirm prompt, a modal dialog of the canteen till. It styles its icon and confirm
 * button by notification kind and reports the answer through DialogResult.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MitaRix.CanteenPos;

public partial class CanteenConfirmWindow : Window
{
    public CanteenConfirmWindow(string title, string message, CanteenNotifyKind kind, string confirmText, string cancelText)
    {
        InitializeComponent();

        TxtTitle.Text = title;
        TxtMessage.Text = message;
        BtnConfirm.Content = confirmText;
        BtnCancel.Content = cancelText;

        // Any kind other than Error, Success or Info falls to the last arm and gets the warning
        // styling.
        var (badge, fg, icon, confirmBg) = kind switch
        {
            CanteenNotifyKind.Error => ("#FEE2E2", "#DC2626", "✕", "#DC2626"),
            CanteenNotifyKind.Success => ("#ECFDF5", "#059669", "✓", "#059669"),
            CanteenNotifyKind.Info => ("#DBEAFE", "#2563EB", "ℹ", "#2563EB"),
            _ => ("#FEF3C7", "#B45309", "⚠", "#D97706"),
        };
        IconBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(badge));
        TxtIcon.Text = icon;
        TxtIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg));
        BtnConfirm.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(confirmBg));

        // Varsayılan odak: tehlikesiz "Vazgeç" düğmesi (Enter yanlışlıkla onaylamasın).
        Loaded += (_, _) => BtnCancel.Focus();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape takes the cancel path, so the window closes with DialogResult false, just as the
        // Vazgeç button does.
        if (e.Key == Key.Escape) OnCancelClicked(this, new RoutedEventArgs());
    }

    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
