/*
 * Decides whether an order status means the order is in the office warehouse. Status names are
 * matched case-insensitively against a fixed list plus the out-for-delivery variants from
 * WarehouseOrderStatusRules.
 */
namespace QualaTec.Core.Orders;

/// <summary>
/// Статусы заказов, находящихся на складе пункта: коды 13, 12, 18, 2, 17, 19 и их названия.
/// </summary>
public static class WarehouseJournalFilters
{
    public const string OrderStatusField = "orderStatus";

    public static readonly string[] AtOfficeStatusCodes =
    [
        "13", "12", "18", "2", "17", "19"
    ];

    private static readonly HashSet<string> AtOfficeStatusNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Встречено в оф.-получателе",
            "Принято в оф.-получателе до востребования",
            "Принято в оф.-доставки",
            "Поступил в ПВЗ",
            "Готов к выдаче",
            "Accepted at pickup point",
            "Accepted at delivery warehouse"
        };

    /// <summary>
    /// Runs after the field initializers, so the set already exists when the out-for-delivery names
    /// are merged into it.
    /// </summary>
    static WarehouseJournalFilters()
    {
        foreach (var name in WarehouseOrderStatusRules.OutForDeliveryStatusNames)
        {
            AtOfficeStatusNames.Add(name);
        }
    }

    public static bool IsAtWarehouse(string? status)
    {
        // Final statuses are rejected before the name check, and the numeric codes above play no
        // part in this test.
        if (string.IsNullOrWhiteSpace(status) || OrderTerminalStatuses.IsFinal(status))
        {
            return false;
        }

        return AtOfficeStatusNames.Contains(status);
    }
}
