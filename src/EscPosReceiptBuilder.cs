/*
 * Turns a ReceiptPrintRequest into one byte array of printer commands and text for a 42-column
 * receipt. Build appends everything in print order through small helpers that add to a shared
 * list: a reset and code-page select, a centered bold header, left-aligned payment and item rows,
 * a bold total, an optional centered footer, then line feeds and a cut. All text goes through
 * WriteLine and Encode, which transliterate Turkish letters before converting to code page 437.
 */
namespace MitaRix.CanteenPos;

using System.Text;

/// <summary>
/// 80mm (48 kolon) termal yazıcılar için ESC/POS komut dizisi üretir.
/// ESC ile normal mesaj formatı Türkçe karakterleri (ğ ü ş ı ö ç ve büyükleri)
/// desteklemediği için metin CP437 (IBM Latin, DOS) sayfasına çevrilip gönderilir.
/// </summary>
public static class EscPosReceiptBuilder
{
    // 80mm; ESC/POS karakter sayısı termal kafada yakl. 48, kenar boşluklarıyla tam sığsın diye 42.
    private const int LineWidth = 42;

    public static byte[] Build(ReceiptPrintRequest request)
    {
        var bytes = new List<byte>();

        // Init comes first so that settings left over from an earlier job are reset before the
        // code page and alignment are chosen. Each later alignment or bold command holds until it
        // is changed.
        Init(bytes);
        SelectCodePage(bytes);
        CenterAlign(bytes);
        Bold(bytes, true);
        WriteLine(bytes, request.SchoolName.ToUpperInvariant());
        Bold(bytes, false);
        WriteLine(bytes, "Fis No: " + request.ReceiptNumber);
        WriteLine(bytes, request.DateTimeText);
        FeedLines(bytes, 1);

        LeftAlign(bytes);
        Separator(bytes);

        if (!string.IsNullOrWhiteSpace(request.CustomerName))
        {
            WriteLine(bytes, TwoColumn("Musteri:", request.CustomerName));
        }

        WriteLine(bytes, TwoColumn("Odeme:", request.PaymentTypeText));
        Separator(bytes);

        foreach (var item in request.Items)
        {
            // Each item row puts the quantity, "x" and the name on the left and the line total on
            // the right, e.g. "2x Toast" and "30.00 TL".
            var left = $"{item.Quantity}x {item.Name}";
            var right = FormatAmount(item.TotalPrice);
            foreach (var line in TwoColumnWrapped(left, right))
            {
                WriteLine(bytes, line);
            }
        }

        Separator(bytes);
        Bold(bytes, true);
        WriteLine(bytes, TwoColumn("TOPLAM:", FormatAmount(request.TotalAmount)));
        Bold(bytes, false);

        if (!string.IsNullOrWhiteSpace(request.FooterText))
        {
            FeedLines(bytes, 1);
            // Alignment stays centered after the footer, and the next Build starts again from
            // Init.
            CenterAlign(bytes);
            WriteLine(bytes, request.FooterText);
        }

        FeedLines(bytes, 8);
        Cut(bytes);
        return bytes.ToArray();
    }

    private static void Init(List<byte> b) => b.AddRange(new byte[] { 0x1B, 0x40 });
    private static void SelectCodePage(List<byte> b) => b.AddRange(new byte[] { 0x1B, 0x74, 0x00 }); // CP437
    private static void CenterAlign(List<byte> b) => b.AddRange(new byte[] { 0x1B, 0x61, 0x01 });
    private static void LeftAlign(List<byte> b) => b.AddRange(new byte[] { 0x1B, 0x61, 0x00 });
    private static void Bold(List<byte> b, bool on) => b.AddRange(new byte[] { 0x1B, 0x45, (byte)(on ? 1 : 0) });
    private static void Cut(List<byte> b) => b.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 });
    private static void FeedLines(List<byte> b, int count) { for (var i = 0; i < count; i++) { b.Add(0x0A); } }

    private static void WriteLine(List<byte> b, string text)
    {
        b.AddRange(Encode(text));
        b.Add(0x0A);
    }

    private static void Separator(List<byte> b) => WriteLine(b, new string('-', LineWidth));

    /// <summary>
    /// The format follows the current culture, so 12.5 prints as "12.50 TL", or as "12,50 TL" under
    /// a culture that uses a comma separator.
    /// </summary>
    private static string FormatAmount(decimal amount) => $"{amount:0.00} TL";

    /// <summary>
    /// Pads between label and value so that the value ends at column 42, clipping the label if it
    /// would not fit. For "TOPLAM:" and "12.50 TL" the gap is 42 - 7 - 8 = 27 spaces. A value of 41
    /// or more characters clips the label to 21 and joins the two with one space, so the line is
    /// wider than LineWidth.
    /// </summary>
    private static string TwoColumn(string label, string value)
    {
        var available = LineWidth - value.Length - 1;
        if (available < 1) { available = 21; }
        var clipped = label.Length > available ? label[..available] : label;
        var gap = LineWidth - clipped.Length - value.Length;
        if (gap <= 0) { return clipped + " " + value; }
        return clipped + new string(' ', gap) + value;
    }

    /// <summary>
    /// A row that fits in 42 columns with at least one space stays on one line. Otherwise the label
    /// prints alone and unclipped, and the value follows right-aligned on its own line.
    /// </summary>
    private static IEnumerable<string> TwoColumnWrapped(string label, string value)
    {
        if (label.Length + 1 + value.Length <= LineWidth)
        {
            yield return TwoColumn(label, value);
            yield break;
        }

        yield return label;
        yield return TwoColumn(string.Empty, value);
    }

    // "ı" ve "Ğ" gibi karakterler CP437'de yok; noktasız/basit eşdeğerlerine indirilir.
    private static string Transliterate(string text)
    {
        var map = new Dictionary<char, char>
        {
            ['ş'] = 's', ['Ş'] = 'S', ['ğ'] = 'g', ['Ğ'] = 'G',
            ['ı'] = 'i', ['I'] = 'I', ['İ'] = 'I',
            ['ö'] = 'o', ['Ö'] = 'O', ['ü'] = 'u', ['Ü'] = 'U',
            ['ç'] = 'c', ['Ç'] = 'C'
        };

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            sb.Append(map.TryGetValue(ch, out var repl) ? repl : ch);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Characters still outside code page 437 after transliteration become "?" through the
    /// replacement fallback instead of throwing.
    /// </summary>
    private static byte[] Encode(string text)
    {
        var safe = Transliterate(text);
        // Code page 437 is not built into .NET; this needs CodePagesEncodingProvider registered
        // at startup or it throws.
        return Encoding.GetEncoding(437,
            EncoderFallback.ReplacementFallback,
            DecoderFallback.ReplacementFallback).GetBytes(safe);
    }
}
