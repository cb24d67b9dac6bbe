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

        // The code must stand whole at the start: "MOS1" matches "MOS1, Москва", not "MOS13G".
        return !string.IsNullOrWhiteSpace(placement)
            && placement.StartsWith(officeCode, StringComparison.OrdinalIgnoreCase)
            && (placement.Length == officeCode.Length || !char.IsLetterOrDigit(placement[officeCode.Length]));
    }
}
