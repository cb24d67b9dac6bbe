/*
 * Sorts a scanned string on the receiving screen into cargo place, order, shelf or unknown.
 * Classify trims the input and passes it through RussianKeyboardLayoutUnwedge. It then tries four
 * patterns in turn and returns the kind, the extracted value and the trimmed text as it was
 * scanned.
 */
using System.Text.RegularExpressions;

namespace QualaTec.Core.Orders;

/// <summary>Классификация строки со сканера на экране «Оприходование».</summary>
public static partial class ReceivingBarcodeClassifier
{
    /// <summary>
    /// This is a bracketed prefix followed by digits, and the prefix is matched ignoring case, so
    /// "[itm]77" gives cargo place "77".
    /// </summary>
    [GeneratedRegex(@"^\[ITM\](?<id>\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ItmBarcodeRegex();

    [GeneratedRegex(@"^\[CDK\](?<order>\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CdkBarcodeRegex();

    /// <summary>
    /// The shelf pattern is digits, a dash, then at least four digits. So "3-0012" is a shelf,
    /// while "3-12" matches no pattern and ends as unknown.
    /// </summary>
    [GeneratedRegex(@"^\d+-\d{4,}\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex ShelfBarcodeRegex();

    [GeneratedRegex(@"^\d+\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex DigitsOrderRegex();

    public static ReceivingBarcodeClassifyResult Classify(string? raw)
    {
        var original = (raw ?? string.Empty).Trim();
        // Empty or null input returns Unknown with an empty Original.
        if (string.IsNullOrEmpty(original))
            return ReceivingBarcodeClassifyResult.Unknown(original);

        // Символы русской раскладки переводим в латиницу, чтобы считать штрихкод.
        var normalized = RussianKeyboardLayoutUnwedge.Unwedge(original);

        var itmMatch = ItmBarcodeRegex().Match(normalized);
        if (itmMatch.Success)
        {
            // Value holds only the digits after the prefix, while Original keeps the text as it
            // was before unwedging.
            return new ReceivingBarcodeClassifyResult(
                ReceivingBarcodeKind.CargoPlace,
                itmMatch.Groups["id"].Value,
                original);
        }

        var cdkMatch = CdkBarcodeRegex().Match(normalized);
        if (cdkMatch.Success)
        {
            return new ReceivingBarcodeClassifyResult(
                ReceivingBarcodeKind.Order,
                cdkMatch.Groups["order"].Value,
                original);
        }

        // The four patterns cannot overlap, so the order of checks only decides which is tried
        // first. A bare number falls through to the plain-digits order case.
        if (ShelfBarcodeRegex().IsMatch(normalized))
        {
            return new ReceivingBarcodeClassifyResult(
                ReceivingBarcodeKind.Shelf,
                normalized.Trim(),
                original);
        }

        if (DigitsOrderRegex().IsMatch(normalized))
        {
            return new ReceivingBarcodeClassifyResult(
                ReceivingBarcodeKind.Order,
                normalized.Trim(),
                original);
        }

        return ReceivingBarcodeClassifyResult.Unknown(original);
    }
}

public readonly record struct ReceivingBarcodeClassifyResult(
    ReceivingBarcodeKind Kind,
    string Value,
    string Original)
{
    /// <summary>
    /// Unknown results always carry an empty Value, so callers should branch on Kind rather than on
    /// the value.
    /// </summary>
    public static ReceivingBarcodeClassifyResult Unknown(string original) =>
        new(ReceivingBarcodeKind.Unknown, string.Empty, original);
}
