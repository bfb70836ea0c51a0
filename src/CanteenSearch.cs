using System;

namespace MitaRix.CanteenPos;

/// <summary>
/// Ürün/kategori araması için Türkçe harflere uygun büyük/küçük harf katlaması
/// (İ/i, I/ı, Ş/ş …). SQLite'ın built-in <c>lower()</c> fonksiyonu yalnızca ASCII
/// harfleri küçültür.
/// </summary>
public static class CanteenSearch
{
    public const string SqliteFunctionName = "tr_fold";

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // For example, "IŞIK" and "ışık" both fold to "işik", so either spelling finds the other.
        return value.Trim()
            .Replace("İ", "i")
            .Replace("I", "i")
            .Replace("ı", "i")
            .Replace("Ş", "ş")
            .Replace("Ç", "ç")
            .Replace("Ğ", "ğ")
            .Replace("Ü", "ü")
            .Replace("Ö", "ö")
            .ToLowerInvariant();
    }

    public static bool Contains(string? haystack, string? needle)
    {
        var normalizedNeedle = Normalize(needle);
        // A blank or whitespace-only needle matches every haystack.
        if (normalizedNeedle.Length == 0)
        {
            return true;
        }

        return Normalize(haystack).Contains(normalizedNeedle, StringComparison.Ordinal);
    }
}
