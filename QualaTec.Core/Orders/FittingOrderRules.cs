/*
 * CanAdd and GetRejectReason apply the same two checks: a final status rejects the order, and so
 * does failing OrderIssueRules.CanIssue for the user's office. GetRejectReason therefore returns
 * null exactly when CanAdd returns true.
 */
namespace QualaTec.Core.Orders;

/// <summary>На проверку добавляются только заказы, готовые к выдаче на текущем ПВЗ.</summary>
public static class FittingOrderRules
{
    public static bool CanAdd(OrderSummary order, string? userOfficeCode)
        => !OrderTerminalStatuses.IsFinal(order.Status)
            && OrderIssueRules.CanIssue(order, userOfficeCode);

    public static string? GetRejectReason(OrderSummary order, string? userOfficeCode)
    {
        // The final-status check runs first, so an order that is already handed out gets that
        // message even if it also fails the office check.
        if (OrderTerminalStatuses.IsFinal(order.Status))
            return "Заказ уже вручён — на проверку не добавляется";
        if (!OrderIssueRules.CanIssue(order, userOfficeCode))
            return "На проверку — только готовые к выдаче на вашем ПВЗ";
        return null;
    }
}
