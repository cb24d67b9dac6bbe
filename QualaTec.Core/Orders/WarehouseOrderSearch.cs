/*
 * Filters warehouse orders by a free-text query and an optional issue method, and counts orders
 * per issue method. A query matches when it is a case-insensitive substring of the order number,
 * barcode or masked recipient, or when its digits appear in the recipient phone.
 */
namespace QualaTec.Core.Orders;

public static class WarehouseOrderSearch
{
    public static IReadOnlyList<OrderSummary> Filter(
        IEnumerable<OrderSummary> orders,
        string? query,
        IssueMethod? issueMethod = null)
    {
        var filtered = orders;
        if (!string.IsNullOrWhiteSpace(query))
        {
            filtered = filtered.Where(order => Matches(order, query));
        }

        if (issueMethod.HasValue)
        {
            filtered = filtered.Where(order => order.ExpectedIssueMethod == issueMethod.Value);
        }

        // Both filters stay deferred until ToList, so the source is enumerated once and the caller
        // gets a fixed list.
        return filtered.ToList();
    }

    /// <summary>
    /// Counts over all the given orders and ignores any query.
    /// </summary>
    public static int CountByIssueMethod(IEnumerable<OrderSummary> orders, IssueMethod issueMethod) =>
        orders.Count(order => order.ExpectedIssueMethod == issueMethod);

    public static IReadOnlyList<OrderSummary> Filter(IEnumerable<OrderSummary> orders, string? query) =>
        Filter(orders, query, issueMethod: null);

    public static bool Matches(OrderSummary order, string query)
    {
        var normalized = query.Trim();
        if (normalized.Length == 0)
        {
            return true;
        }

        if (ContainsIgnoreCase(order.OrderNumber, normalized))
        {
            return true;
        }

        if (ContainsIgnoreCase(order.Barcode, normalized))
        {
            return true;
        }

        if (ContainsIgnoreCase(order.RecipientMasked, normalized))
        {
            return true;
        }

        var digits = ExtractDigits(normalized);
        // Phone matching needs at least three query digits. Example: 345-67 gives 34567, which is
        // found in the digits of +7 912 345-67-89.
        if (digits.Length >= 3
            && ExtractDigits(order.RecipientPhone).Contains(digits, StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    private static bool ContainsIgnoreCase(string? value, string query) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Contains(query, StringComparison.OrdinalIgnoreCase);

    private static string ExtractDigits(string value) =>
        value is null
            ? string.Empty
            : new string(value.Where(char.IsDigit).ToArray());
}
