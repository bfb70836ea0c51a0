/*
 * Modal dialog that asks for a stock quantity and a direction. On Save it exposes the quantity as
 * a signed AdjustmentQuantity with DialogResult true. The mode buttons flip _mode and restyle
 * themselves, and the text box blocks non-digits as they are typed.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MitaRix.CanteenPos;

public partial class CanteenStockAdjustWindow : Window
{
    /// <summary>
    /// Matches the empty string too, so the box can be cleared; no sign or separator is accepted.
    /// </summary>
    private static readonly Regex IntRegex = new("^[0-9]*$", RegexOptions.Compiled);

    public int AdjustmentQuantity { get; private set; }

    /// <summary>
    /// Holds the clicked button's Tag; any value other than Add counts as removal.
    /// </summary>
    private string _mode = "Add";

    public CanteenStockAdjustWindow(string productName, int currentStock)
    {
        InitializeComponent();
        TxtProductName.Text = productName;
        TxtCurrentStock.Text = $"Mevcut stok: {currentStock} adet";
        UpdateModeButtons();

        Loaded += (_, _) => TxtQuantity.Focus();
    }

    private void OnModeClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string mode)
        {
            _mode = mode;
            UpdateModeButtons();
        }
    }

    private void UpdateModeButtons()
    {
        var isAdd = _mode == "Add";
        SetModeButtonStyle(BtnModeAdd, isAdd);
        SetModeButtonStyle(BtnModeRemove, !isAdd);
    }

    private static void SetModeButtonStyle(Button b, bool active)
    {
        b.Background = active
            ? new SolidColorBrush(Color.FromRgb(5, 150, 105))
            : new SolidColorBrush(Color.FromRgb(241, 245, 249));
        b.Foreground = active
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(71, 85, 105));
        b.BorderThickness = new Thickness(active ? 0 : 1.5);
        b.BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        b.Cursor = Cursors.Hand;

        // An implicit Border style scoped to this button rounds the border its template draws.
        b.Resources[typeof(Border)] = new Style(typeof(Border))
        {
            Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(10)) }
        };
    }

    private void OnQuantityPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Checks the text as it would read with the typed characters inserted at the caret. For
        // example, 12 plus a gives 12a, so Handled blocks the input.
        var text = TxtQuantity.Text.Insert(TxtQuantity.SelectionStart, e.Text);
        e.Handled = !IntRegex.IsMatch(text);
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        // TryParse also fails on values beyond int range, so overflow and zero both show the
        // message and keep the dialog open.
        if (!int.TryParse(TxtQuantity.Text, out var qty) || qty <= 0)
        {
            TxtStatus.Text = "Geçerli bir miktar girin.";
            StatusBox.Visibility = Visibility.Visible;
            return;
        }

        // Remove makes the value negative: 5 in Remove mode yields -5.
        AdjustmentQuantity = _mode == "Add" ? qty : -qty;
        DialogResult = true;
        Close();
    }
}
