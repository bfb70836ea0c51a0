/*
 * Shows a read-only receipt for one sale. The constructor copies the sale's fields into the text
 * blocks, binds its items to the list and shows the cancellation box only for voided sales. Either
 * button or Escape closes the window.
 */
using System.Windows;
using System.Windows.Input;

namespace MitaRix.CanteenPos;

public partial class CanteenSaleReceiptWindow : Window
{
    public CanteenSaleReceiptWindow(CanteenSaleListItemDto sale)
    {
        InitializeComponent();

        TxtReceiptNumber.Text = $"Fiş No: {sale.ReceiptNumber}";
        TxtCustomer.Text = sale.CustomerDisplayName;
        // Known payment codes get Turkish labels, and any other value is shown as it was received.
        TxtPayment.Text = sale.PaymentType switch
        {
            "Wallet" => "Cüzdan",
            "Cash" => "Nakit",
            "Card" => "Kredi / Banka Kartı",
            _ => sale.PaymentType
        };
        TxtDate.Text = sale.CreatedAt.ToLocalTime().ToString("dd MMMM yyyy HH:mm");
        TxtCashier.Text = string.IsNullOrWhiteSpace(sale.CreatedBy) ? "Bilinmiyor" : sale.CreatedBy;
        // The total always has two decimals, using the current culture's separator, so 12.5 shows
        // as 12.50 followed by the lira sign.
        TxtTotal.Text = $"{sale.TotalAmount:0.00} ₺";

        ItemsList.ItemsSource = sale.Items;

        if (sale.IsVoided)
        {
            VoidInfoBox.Visibility = Visibility.Visible;
            // Each missing void detail is replaced with fallback text, so the box never shows a
            // blank part.
            var voidedDate = sale.VoidedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "Tarih bilinmiyor";
            var voidedBy = string.IsNullOrWhiteSpace(sale.VoidedBy) ? "Bilinmiyor" : sale.VoidedBy;
            var reason = string.IsNullOrWhiteSpace(sale.VoidReason) ? "Neden belirtilmedi" : sale.VoidReason;
            TxtVoidInfo.Text = $"{voidedDate} · {voidedBy}\n{reason}";
        }
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
