namespace QualaTec.Core.Orders;

/// <summary>Проверка: заказ лежит на указанном ПВЗ (orderOfficeCode или начало строки place).</summary>
public static class OfficeOrderMatcher
{
    public static bool IsAtOffice(OrderSummary order, string? officeCode)
        => IsAtOffice(order.Placement, order.OfficeCode, officeCode);

    /// <summary>
    /// A blank office code never matches.
    /// </summary>
    public static bool IsAtOffice(string? placement, string? orderOfficeCode, string? officeCode)
    {
        if (string.IsNullOrWhiteSpace(officeCode))
            return false;

        if (!string.IsNullOrWhiteSpace(orderOfficeCode)
            && orderOfficeCode.Equals(officeCode, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // This is a plain prefix test: "MOS1" also matches a placement that starts with "MOS13G".
        return !string.IsNullOrWhiteSpace(placement)
            && placement.StartsWith(officeCode, StringComparison.OrdinalIgnoreCase);
    }
}
