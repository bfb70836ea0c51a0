/*
 * Asks the user for one line of text. The constructor sets the title, message and button label,
 * and the input box takes focus once the window has loaded. Confirming stores the trimmed text in
 * Value and sets DialogResult to true. Escape or Cancel sets it to false and leaves Value null.
 */
namespace MitaRix.CanteenPos;

using System.Windows;
using System.Windows.Input;

public partial class CanteenTextPromptWindow : Window
{
    public string Value { get; private set; }

    public CanteenTextPromptWindow(string title, string message, string confirmText = "Tamam")
    {
        InitializeComponent();

        TxtTitle.Text = title;
        TxtMessage.Text = message;
        BtnConfirm.Content = confirmText;

        Loaded += (_, _) => TxtValue.Focus();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            OnCancelClicked(this, new RoutedEventArgs());
            return;
        }

        // Enter confirms from anywhere in the window; as with the button, an empty box shows the
        // status message instead of closing.
        if (e.Key == Key.Enter)
        {
            OnConfirmClicked(this, new RoutedEventArgs());
        }
    }

    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtValue.Text))
        {
            TxtStatus.Text = "Bu alan boş bırakılamaz.";
            StatusBox.Visibility = Visibility.Visible;
            return;
        }

        Value = TxtValue.Text.Trim();
        // Setting DialogResult works only on a window opened with ShowDialog, so callers should
        // read Value only when that call returned true.
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
