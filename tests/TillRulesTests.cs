/*
 * The till's rules that need no server: CSV export and import, the ESC/POS receipt bytes, Turkish
 * search folding and the session's permission check.
 */
using System.Text;
using MitaRix.CanteenPos;
using Xunit;

namespace MitaRix.Tests;

/// <summary>
/// Each test calls one till helper directly with fixed inputs, so none of them needs a login, a
/// server or a cache. The CSV tests work through a file from Path.GetTempFileName: one exports and
/// then parses the same file, and the others write or read raw lines. The receipt test checks the
/// leading and trailing ESC/POS command bytes, then decodes the whole buffer with code page 437 to
/// read the text. The search and permission tests check boolean answers case by case.
/// </summary>
public class TillRulesTests
{
    [Fact]
    public void ProductCsv_ExportThenImport_RoundTripsQuotedNames()
    {
        var path = Path.GetTempFileName();
        CanteenCsv.ExportProducts(path, new[]
        {
            new CanteenProductAdminDto { Name = "Tost; \"özel\"", CategoryName = "Sıcak", Barcode = "8690000000011", Price = 12.5m, CostPrice = 7m, StockQuantity = 4, IsActive = true },
            new CanteenProductAdminDto { Name = "Su", CategoryName = "İçecek", Price = 5m, StockQuantity = 10, IsActive = false }
        });

        // Problems come back through the errors list rather than as exceptions, so an empty list
        // means every data row parsed.
        var rows = CanteenCsv.ParseImport(path, out var errors);

        Assert.Empty(errors);
        Assert.Equal(2, rows.Count);
        Assert.Equal("Tost; \"özel\"", rows[0].Name);
        Assert.Equal("Sıcak", rows[0].CategoryName);
        Assert.Equal("8690000000011", rows[0].Barcode);
        Assert.Equal(12.5m, rows[0].Price);
        Assert.Equal(7m, rows[0].CostPrice);
        Assert.Equal(4, rows[0].StockQuantity);
        // A product exported with no barcode is read back as null, not as an empty string.
        Assert.Null(rows[1].Barcode);
        Assert.True(rows[1].ApplyPriceUpdate);
    }

    [Fact]
    public void ProductCsv_Import_ReportsBadRowsWithTheirLineNumbers()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, string.Join('\n',
            "Ürün Adı;Kategori;Barkod;Satış Fiyatı",
            "Simit;Fırın",
            "",
            " ;Fırın;;5",
            "Poğaça;Fırın;;0",
            "Açma;Fırın;;6.5;-2;x"), new UTF8Encoding(true));

        var rows = CanteenCsv.ParseImport(path, out var errors);

        Assert.Equal(new[]
        {
            "Satır 2: sütun sayısı yetersiz (en az Ürün Adı, Kategori, Barkod, Fiyat gerekli).",
            "Satır 4: ürün adı boş.",
            "Satır 5: geçersiz satış fiyatı."
        }, errors);
        var row = Assert.Single(rows);
        // The last row passes with a dot-decimal price of 6.5, while its cost "-2" and stock "x"
        // end up as 0 instead of failing the row.
        Assert.Equal(("Açma", 6.5m, 0m, 0), (row.Name, row.Price, row.CostPrice, row.StockQuantity));
    }

    [Fact]
    public void SalesCsv_WritesTurkishPaymentLabelsAndVoidState()
    {
        var path = Path.GetTempFileName();
        // "Ali; Veli" contains the separator, so it must be written quoted. "Wallet" is written as
        // "Cüzdan", and a voided sale ends with "İade".
        CanteenCsv.ExportSales(path, new[]
        {
            new CanteenSaleListItemDto { ReceiptNumber = "K-1", CustomerDisplayName = "Ali; Veli", TotalAmount = 20m, PaymentType = "Wallet", CreatedAt = DateTime.UtcNow, IsVoided = true }
        });

        // Index 1 skips the header line.
        var line = File.ReadAllLines(path, Encoding.UTF8)[1];

        Assert.StartsWith("K-1;\"Ali; Veli\";20;Cüzdan;", line);
        Assert.EndsWith(";İade", line);
    }

    [Fact]
    public void Receipt_TransliteratesWrapsLongNamesAndEndsWithCut()
    {
        // On .NET Core, code page 437 can only be used after this provider is registered, and
        // GetEncoding(437) fails without it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var longName = "Çikolatalı Fındıklı Gofret Büyük Boy Paket Ekstra";
        var bytes = EscPosReceiptBuilder.Build(new ReceiptPrintRequest(
            "Şişli Koleji", "K-7", "01.01.2027 10:00", "Ayşe Öztürk", "Nakit",
            new[] { new ReceiptPrintItem(longName, 1, 30m, 30m), new ReceiptPrintItem("Su", 2, 5m, 10m) },
            40m, "Teşekkürler"));

        // ESC @ resets the printer and ESC t 0 selects character table 0. The buffer must end with
        // the GS V cut command (mode 66, n 0).
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 0x00 }, bytes[..5]);
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, bytes[^4..]);
        var text = Encoding.GetEncoding(437).GetString(bytes);
        Assert.Contains("SISLI KOLEJI", text);
        Assert.Contains("Ayse Ozturk", text);
        // Characters that code page 437 cannot encode come out as '?', so none here shows that
        // every Turkish letter was transliterated first.
        Assert.DoesNotContain("?", text);
        var lines = text.Split('\n');
        // The long name keeps its own line after the quantity prefix, and its total moves to the
        // next line, right-aligned to 42 columns. A short item shares one line: "2x Su" (5) and
        // "10.00 TL" (8) leave 29 spaces.
        Assert.Contains("1x Cikolatali Findikli Gofret Buyuk Boy Paket Ekstra", lines);
        Assert.Contains(new string(' ', 42 - "30.00 TL".Length) + "30.00 TL", lines);
        Assert.Contains("2x Su" + new string(' ', 42 - "2x Su".Length - "10.00 TL".Length) + "10.00 TL", lines);
    }

    [Theory]
    [InlineData("IŞIK", "ışık gofret", true)]
    [InlineData("işık", "IŞIK", true)]
    [InlineData("İnci", "inci kek", true)]
    [InlineData("çay", "Cay", false)]
    [InlineData("  ", "her şey", true)]
    public void Search_FoldsTurkishDottedAndDotlessI(string needle, string haystack, bool expected)
    {
        Assert.Equal(expected, CanteenSearch.Contains(haystack, needle));
    }

    [Fact]
    public void Session_PermissionCheck_StarAndSuperAdminPassNoneFails()
    {
        // Holding either named permission is enough. A "*" entry or the super-admin flag passes
        // any name. Calling with no names, or using a session with no permissions, fails.
        var cashier = new CanteenSession { Permissions = new() { "canteen:sales:read" } };
        var star = new CanteenSession { Permissions = new() { "*" } };
        var admin = new CanteenSession().WithPermissions(new(), isSuperAdmin: true);

        Assert.True(cashier.HasAnyPermission("canteen:products:write", "canteen:sales:read"));
        Assert.False(cashier.HasAnyPermission("canteen:balance:topup"));
        Assert.False(cashier.HasAnyPermission());
        Assert.True(star.HasAnyPermission("canteen:balance:report"));
        Assert.True(admin.HasAnyPermission("anything"));
        Assert.False(new CanteenSession().HasAnyPermission("canteen:sales:read"));
    }
}
