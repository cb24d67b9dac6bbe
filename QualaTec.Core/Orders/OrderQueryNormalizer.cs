/*
 * Turns a typed or scanned search string into an order number plus the original text. Input is
 * trimmed; if the result of RussianKeyboardLayoutUnwedge.Unwedge matches the CDK pattern, its
 * digits become the order number, otherwise the trimmed text serves as both values.
 */
using System.Text.RegularExpressions;

namespace QualaTec.Core.Orders;

public static partial class OrderQueryNormalizer
{
    [GeneratedRegex(@"^\[CDK\](?<order>\d+)\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex CdkBarcodeRegex();

    public static NormalizedOrderQuery Normalize(string query)
    {
        var trimmed = query.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return new NormalizedOrderQuery(string.Empty, string.Empty);
        }

        var unwedged = RussianKeyboardLayoutUnwedge.Unwedge(trimmed);
        var match = CdkBarcodeRegex().Match(unwedged);
        if (match.Success)
        {
            // The original query keeps the trimmed input, not the Unwedge output.
            return new NormalizedOrderQuery(match.Groups["order"].Value, trimmed);
        }

        return new NormalizedOrderQuery(trimmed, trimmed);
    }
}

public readonly record struct NormalizedOrderQuery(string OrderNumber, string OriginalQuery)
{
    /// <summary>
    /// Non-null only when the original differs from the order number: "[CDK]12345" gives order
    /// 12345 with that barcode, while plain "12345" gives null.
    /// </summary>
    public string? Barcode
    {
        get
        {
            if (string.IsNullOrWhiteSpace(OriginalQuery)
                || OriginalQuery.Equals(OrderNumber, StringComparison.Ordinal))
            {
                return null;
            }

            return OriginalQuery;
        }
    }
}
