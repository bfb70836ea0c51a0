/*
 * Immutable records carrying already-formatted receipt text, line items and totals for printing.
 */
namespace MitaRix.CanteenPos;

public sealed record ReceiptPrintRequest(
    string SchoolName,
    string ReceiptNumber,
    string DateTimeText,
    string CustomerName,
    string PaymentTypeText,
    IReadOnlyList<ReceiptPrintItem> Items,
    decimal TotalAmount,
    string FooterText);

public sealed record ReceiptPrintItem(
    string Name,
    int Quantity,
    decimal UnitPrice,
    decimal TotalPrice);
