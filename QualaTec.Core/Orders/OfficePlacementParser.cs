/*
 * Returns the first non-empty comma-separated token of a placement string, trimmed, as the office
 * code, or null for blank input. The token is not checked against any code format, so "Moscow" on
 * its own comes back as is.
 */
namespace QualaTec.Core.Orders;

public static class OfficePlacementParser
{
    /// <summary>Код офиса СДЭК из formatted_placement (напр. "MOS13G, Москва, …").</summary>
    public static string? TryExtractOfficeCode(string? placement)
    {
        if (string.IsNullOrWhiteSpace(placement))
            return null;

        var first = placement
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();

        return string.IsNullOrWhiteSpace(first) ? null : first;
    }
}
