/*
 * Decides whether an order may be issued at the user's office. CanIssue is true exactly when
 * GetBlockReason returns null, and GetBlockReason runs its checks in a fixed order, returning the
 * text of the first that fails.
 */
namespace QualaTec.Core.Orders;

public static class OrderIssueRules
{
    public const string RequiredStatus = "Принято в оф.-получателе до востребования";

    public static bool IsAllowedStatus(string? status) => WarehouseOrderStatusRules.IsIssuableStatus(status);

    public static bool CanIssue(OrderSummary order, string? userOfficeCode)
        => GetBlockReason(order, userOfficeCode) is null;

    public static string? GetBlockReason(OrderSummary order, string? userOfficeCode)
    {
        // The final-status check runs first, so a handed-over order gets this message rather than
        // the generic status one.
        if (OrderTerminalStatuses.IsFinal(order.Status))
        {
            return "Заказ уже вручён";
        }

        if (WarehouseOrderStatusRules.IsOutForDelivery(order.Status))
        {
            return "У курьера на доставке";
        }

        if (!IsAllowedStatus(order.Status))
        {
            return $"Выдача недоступна: статус «{order.Status}»";
        }

        if (string.IsNullOrWhiteSpace(order.OfficeCode))
        {
            return "Не удалось определить офис заказа";
        }

        if (string.IsNullOrWhiteSpace(userOfficeCode))
        {
            return "Не удалось определить ваш ПВЗ";
        }

        // Codes are compared ordinally ignoring case, so "msk12" and "MSK12" are the same office;
        // the null-forgiving operator relies on the blank check above.
        if (!order.OfficeCode!.Equals(userOfficeCode, StringComparison.OrdinalIgnoreCase))
        {
            return $"Заказ в офисе {order.OfficeCode}, а не в вашем ({userOfficeCode})";
        }

        return null;
    }
}
