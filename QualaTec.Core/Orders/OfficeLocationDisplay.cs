/*
 * Shortens a comma-separated office location to its street part for the order list. It drops a
 * leading office code, then a leading region-like token, then a trailing country code from a fixed
 * set, and joins the remaining parts with ", ". Each drop requires at least two parts, so a single
 * token is never removed. Null comes back for blank input.
 */
using System.Text.RegularExpressions;

namespace QualaTec.Core.Orders;

/// <summary>Компактная подпись адреса для списка заказов: без кода офиса и страны — только улица.</summary>
public static class OfficeLocationDisplay
{
    /// <summary>
    /// Matches 2–8 letters, then digits, then optional letters or digits, ignoring case: "MOS13G"
    /// matches, "Moscow" does not.
    /// </summary>
    private static readonly Regex OfficeCodeRegex = new(
        @"^[A-Z]{2,8}\d+[A-Z0-9]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly HashSet<string> CountryCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "RU", "BY", "KZ", "AM", "KG", "UZ", "CN"
    };

    public static string? Format(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (parts.Count == 0)
            return null;

        // Trace: "MOS13G, TUL, ul. Lenina 1, RU" loses MOS13G, then TUL, then RU, giving "ul.
        // Lenina 1".
        if (parts.Count >= 2 && LooksLikeOfficeCode(parts[0]))
            parts.RemoveAt(0);

        if (parts.Count >= 2 && LooksLikeRegionCode(parts[0]))
            parts.RemoveAt(0);

        if (parts.Count >= 2 && CountryCodes.Contains(parts[^1]))
            parts.RemoveAt(parts.Count - 1);

        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    private static bool LooksLikeOfficeCode(string value) =>
        OfficeCodeRegex.IsMatch(value);

    /// <summary>Код региона из адреса (TUL, MOS), чтобы не дублировать его рядом с бейджем города.</summary>
    private static bool LooksLikeRegionCode(string value)
    {
        if (value.Length is < 2 or > 6)
            return false;
        if (value.Any(char.IsDigit))
            return false;
        // Accepts 2–6 letters that are all upper case, or any letters if there are at most 4:
        // "TUL" and "Tula" pass, while "Moskva" fails because it has six letters in mixed case.
        return value.All(char.IsLetter) && (value.Equals(value.ToUpperInvariant(), StringComparison.Ordinal) || value.Length <= 4);
    }
}
