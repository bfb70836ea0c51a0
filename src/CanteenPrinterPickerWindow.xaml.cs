/*
 * Fills the list with installed printers and preselects the current printer, or the first one if
 * that is missing. SelectedPrinterName is set only when Select closes the dialog with a true
 * result.
 */
using System.Windows;

namespace MitaRix.CanteenPos;

/// <summary>
/// Kurulu yazıcılar arasından kayıt/fiş yazıcısı seçimi. Sonuç
/// <see cref="SelectedPrinterName"/>'e yazılır; iptalde null kalır.
/// </summary>
public partial class CanteenPrinterPickerWindow : Window
{
    public string? SelectedPrinterName { get; private set; }

    public CanteenPrinterPickerWindow(string? currentPrinterName)
    {
        InitializeComponent();

        var printers = RawPrinterHelper.EnumeratePrinters();
        foreach (var printer in printers)
        {
            PrinterListBox.Items.Add(printer);
        }

        // With no printers, a placeholder text row is added, the list is disabled and nothing is
        // selected.
        if (printers.Count == 0)
        {
            PrinterListBox.Items.Add("(Kurulu yazıcı bulunamadı)");
            PrinterListBox.IsEnabled = false;
            return;
        }

        if (!string.IsNullOrWhiteSpace(currentPrinterName) && printers.Contains(currentPrinterName))
        {
            PrinterListBox.SelectedItem = currentPrinterName;
        }
        else
        {
            PrinterListBox.SelectedIndex = 0;
        }
    }

    private void OnSelectClicked(object sender, RoutedEventArgs e)
    {
        // The IsEnabled check is needed because the placeholder row is itself a string and would
        // otherwise pass the type test and be returned as a printer name.
        if (PrinterListBox.SelectedItem is not string selected || !PrinterListBox.IsEnabled)
        {
            return;
        }

        SelectedPrinterName = selected;
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
