using System.Collections.Generic;

namespace MitaRix.CanteenPos;

/// <summary>
/// Holds display-ready text; TotalAmount is stored as given, never summed from Items.
/// </summary>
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
