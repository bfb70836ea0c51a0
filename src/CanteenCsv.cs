/*
 * Writes products, sales or arbitrary rows as semicolon-separated text with a UTF-8 byte order
 * mark, and reads product rows back for bulk import. All writers quote fields through Escape, and
 * SplitCsvLine undoes that quoting when ParseImport splits each line. Prices are written and read
 * with the invariant culture, so 12.5 round-trips unchanged whatever the machine's locale. The
 * import expects the product export's column order and ignores the trailing status column.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace MitaRix.CanteenPos;

/// <summary>Kantin verilerini CSV olarak dışarı/içeri aktarır.</summary>
public static class CanteenCsv
{
    private static readonly string[] ProductHeader =
        ["Ürün Adı", "Kategori", "Barkod", "Satış Fiyatı", "Maliyet", "Stok", "Görsel URL", "Durum"];

    /// <summary>Ürünleri noktalı virgül ayraçlı CSV (UTF-8 BOM) olarak yazar — Excel'de açılır.</summary>
    public static void ExportProducts(string path, IEnumerable<CanteenProductAdminDto> products)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(';', ProductHeader));
        foreach (var p in products)
        {
            // Column order here matches ProductHeader and is the order ParseImport reads back.
            // Numeric fields are not escaped because invariant-culture numbers contain no semicolon.
            sb.AppendLine(string.Join(';',
                Escape(p.Name),
                Escape(p.CategoryName),
                Escape(p.Barcode ?? ""),
                p.Price.ToString(CultureInfo.InvariantCulture),
                p.CostPrice.ToString(CultureInfo.InvariantCulture),
                p.StockQuantity.ToString(),
                Escape(p.ImageUrl ?? ""),
                p.IsActive ? "Aktif" : "Pasif"));
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    private static readonly string[] SalesHeader =
        ["Fiş No", "Müşteri", "Tutar", "Ödeme Türü", "Tarih", "Kasiyer", "Durum"];

    public static void ExportSales(string path, IEnumerable<CanteenSaleListItemDto> sales)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(';', SalesHeader));
        foreach (var s in sales)
        {
            // Known payment codes get Turkish labels; any other value is written as it came.
            var payment = s.PaymentType switch
            {
                "Wallet" => "Cüzdan",
                "Cash" => "Nakit",
                "Card" => "Kart",
                _ => s.PaymentType,
            };
            // CreatedAt is converted to local time before formatting, so the sheet shows the
            // till's clock time.
            sb.AppendLine(string.Join(';',
                Escape(s.ReceiptNumber),
                Escape(s.CustomerDisplayName),
                s.TotalAmount.ToString(CultureInfo.InvariantCulture),
                Escape(payment),
                s.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                Escape(s.CreatedBy ?? ""),
                s.IsVoided ? "İade" : "Tamamlandı"));
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>Genel amaçlı CSV dışarı aktarım.</summary>
    public static void ExportGeneric(string path, string[] header, IEnumerable<string[]> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(';', header));
        foreach (var r in rows)
            sb.AppendLine(string.Join(';', r.Select(Escape)));
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    private static string Escape(string value)
    {
        // A field is quoted only when it holds a semicolon, a quote or a line break, and inner
        // quotes are doubled: a"b;c is written as "a""b;c".
        if (value.Contains(';') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    /// <summary>CSV satırını noktalı virgülde böler (tırnaklı alanları korur).</summary>
    private static string[] SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // Inside quotes, a doubled quote yields one literal quote and skips the second
            // character, a single quote ends the quoted part, and semicolons are kept as text.
            if (inQuotes)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else if (c == '"') inQuotes = false;
                else current.Append(c);
                continue;
            }

            // A quote outside quoted mode starts quoting wherever it appears in the field and is
            // not itself kept.
            if (c == '"') inQuotes = true;
            else if (c == ';')
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else current.Append(c);
        }
        // The last field is added after the loop, so a line with n unquoted semicolons always
        // gives n+1 fields.
        fields.Add(current.ToString());
        return fields.ToArray();
    }

    // ─── İçeri aktarım ────────────────────────────────────────────────────────

    /// <summary>CSV dosyasını okuyup topluca ekleme satırlarına çevirir. Hatalı satırlar <paramref name="errors"/>'a düşer.</summary>
    public static List<BulkImportProductRowDto> ParseImport(string path, out List<string> errors)
    {
        errors = new List<string>();
        var rows = new List<BulkImportProductRowDto>();
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var firstLine = i;
            // A quoted field can hold a line break, so while a quote is left open the next line
            // belongs to the same row.
            while (line.Count(c => c == '"') % 2 == 1 && i + 1 < lines.Length) line += "\n" + lines[++i];
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Only the first line can be treated as a header, and only when it contains the first
            // column name, so a file without a header loses no data.
            if (i == 0 && line.Contains("Ürün Adı", StringComparison.OrdinalIgnoreCase)) continue; // başlık

            var fields = SplitCsvLine(line);
            // Error messages count lines from 1, as a text editor does, with blank lines included.
            var rowNo = firstLine + 1;
            if (fields.Length < 4)
            {
                errors.Add($"Satır {rowNo}: sütun sayısı yetersiz (en az Ürün Adı, Kategori, Barkod, Fiyat gerekli).");
                continue;
            }

            var name = fields[0].Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                errors.Add($"Satır {rowNo}: ürün adı boş.");
                continue;
            }
            // Price is the only numeric field that rejects a row: it must parse and be above zero,
            // so 0 or -3 is reported as an error.
            if (!decimal.TryParse(fields.Length > 3 ? fields[3] : "", NumberStyles.Number, CultureInfo.InvariantCulture, out var price) || price <= 0)
            {
                errors.Add($"Satır {rowNo}: geçersiz satış fiyatı.");
                continue;
            }
            // Cost and stock are optional: a missing or unreadable value leaves 0, and a negative
            // cost is raised to 0 below.
            decimal.TryParse(fields.Length > 4 ? fields[4] : "", NumberStyles.Number, CultureInfo.InvariantCulture, out var cost);
            int.TryParse(fields.Length > 5 ? fields[5] : "", out var stock);

            // Blank category, barcode or image cells become null. ApplyPriceUpdate is always true
            // for imported rows.
            rows.Add(new BulkImportProductRowDto
            {
                Name = name,
                CategoryName = fields.Length > 1 && !string.IsNullOrWhiteSpace(fields[1]) ? fields[1].Trim() : null,
                Barcode = fields.Length > 2 && !string.IsNullOrWhiteSpace(fields[2]) ? fields[2].Trim() : null,
                Price = price,
                CostPrice = cost < 0 ? 0 : cost,
                StockQuantity = stock,
                ImageUrl = fields.Length > 6 && !string.IsNullOrWhiteSpace(fields[6]) ? fields[6].Trim() : null,
                ApplyPriceUpdate = true,
            });
        }
        return rows;
    }
}
