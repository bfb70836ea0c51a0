/*
 * Backs the cash checkout, a modal dialog of the canteen till. It builds a cash amount from keypad
 * digits, shows the change, and confirms only when the cash covers the total. It reports its
 * outcome through DialogResult and Confirmed/TenderedAmount, which the caller reads after the
 * window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MitaRix.CanteenPos;

public partial class CanteenCheckoutWindow : Window
{
    private readonly decimal _total;
    // Tutar rakam-rakam: burada toplanır — "kuruş" olarak (5 + 0 + 0 = 5,00₺).
    private string _digits = "";

    public bool Confirmed { get; private set; }
    /// <summary>Tahsil edilen gerçek tutar (TL cinsinden, ondalık içeriyor).</summary>
    public decimal TenderedAmount { get; private set; }

    public CanteenCheckoutWindow(decimal total)
    {
        InitializeComponent();
        _total = total;
        TxtTotal.Text = $"{total:0.00} ₺";
        UpdateTenderedDisplay();
    }

    private void OnDigitClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        // The nine-digit cap limits the amount to at most 9,999,999.99 (999,999,999 kuruş).
        if (_digits.Length >= 9) return;
        _digits += (string)b.Tag;
        UpdateTenderedDisplay();
    }

    private void OnBackspaceClicked(object sender, RoutedEventArgs e)
    {
        if (_digits.Length > 0) _digits = _digits[..^1];
        UpdateTenderedDisplay();
    }

    private void OnClearClicked(object sender, RoutedEventArgs e)
    {
        _digits = "";
        UpdateTenderedDisplay();
    }

    private void UpdateTenderedDisplay()
    {
        // Digits are read as kuruş and divided by 100: entering 1, 2, 5, 0 gives 1250, which shows
        // as 12.50.
        decimal tendered = _digits.Length == 0 ? 0 : long.Parse(_digits) / 100m;
        TenderedAmount = tendered;
        TxtTendered.Text = $"{tendered:0.00} ₺";

        // Change is negative while the cash is short. The label clamps it to zero and switches
        // brush, so a total of 15.00 with 12.50 tendered shows 0.00 in the shortfall colour.
        var change = tendered - _total;
        TxtChange.Text = $"Para üstü: {(change >= 0 ? change : 0):0.00} ₺";
        TxtChange.Foreground = change >= 0
            ? new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8))
            : new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));

        // Confirm is enabled exactly when the change is zero or more.
        BtnConfirm.IsEnabled = tendered >= _total;
    }

    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        // Applies the same rule as the button state, so Confirmed can only become true when the
        // tendered amount covers the total.
        if (TenderedAmount < _total) return;
        Confirmed = true;
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
        Close();
    }
}
