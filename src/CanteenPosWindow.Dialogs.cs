/*
 * Modal prompt that asks for one line of text. Confirming accepts only non-blank input, exposes it
 * trimmed in Value and sets DialogResult to true. Cancelling or pressing Escape closes the window
 * with DialogResult false, leaving Value unset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MitaRix;

namespace MitaRix.CanteenPos;

public partial class CanteenTextPromptWindow : Window
{
    public string Value { get; private set; }

    public CanteenTextPromptWindow(string title, string message, string confirmText = "Tamam")
    {
        InitializeComponent();
        TxtTitle.Text = title;
        TxtMessage.Text = message;
        BtnConfirm.Content = confirmText;
        // Focus is set once the window has loaded, so typing goes straight into the box.
        Loaded += (_, _) => TxtValue.Focus();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            OnCancelClicked(this, new RoutedEventArgs());
            return;
        }

        if (e.Key == Key.Enter)
        {
            OnConfirmClicked(this, new RoutedEventArgs());
        }
    }

    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input keeps the window open and shows the message in the status box,
        // which starts collapsed.
        if (string.IsNullOrWhiteSpace(TxtValue.Text))
        {
            TxtStatus.Text = "Bu alan boş bırakılamaz.";
            StatusBox.Visibility = Visibility.Visible;
            return;
        }

        Value = TxtValue.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
