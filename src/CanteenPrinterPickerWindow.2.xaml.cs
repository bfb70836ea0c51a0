/*
 * Builds a modal list from the printers that RawPrinterHelper.EnumeratePrinters returns and
 * preselects the caller's current printer when it is still installed. On confirm, it exposes the
 * chosen name through SelectedPrinterName with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;

namespace MitaRix.CanteenPos;

/// <summary>
/// Kasa bilgisayarında yüklü yazıcılar arasından fiş yazıcısını seçtiren küçük modal.
/// </summary>
public partial class CanteenPrinterPickerWindow : Window
{
    public string? SelectedPrinterName { get; private set; }

    public CanteenPrinterPickerWindow(string? currentPrinterName)
    {
        InitializeComponent();
        var installed = RawPrinterHelper.EnumeratePrinters();
        foreach (var printer in installed)
        {
            PrinterListBox.Items.Add(printer);
        }

        // With nothing installed, a placeholder string is shown and the list is disabled.
        // OnSelectClicked checks IsEnabled, so that placeholder can never be returned as a printer
        // name.
        if (installed.Count == 0)
        {
            PrinterListBox.Items.Add("(Kurulu yazıcı bulunamadı)");
            PrinterListBox.IsEnabled = false;
            return;
        }

        // The match is an exact Contains check; a saved name that no longer matches falls back to
        // the first printer.
        if (!string.IsNullOrWhiteSpace(currentPrinterName) && installed.Contains(currentPrinterName))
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
