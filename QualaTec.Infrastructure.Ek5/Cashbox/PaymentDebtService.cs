/*
 * Decides whether the sender still owes money on an order. If money/moneyToReceive reports the
 * order as paid, the result returns at once without the cost call; otherwise the cost calculation
 * decides. Gateway failures, empty replies included, become an Unavailable result with the
 * gateway's alert text or a fallback.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Cashbox;

/// <summary>
/// Долг отправителя по заказу: <c>money/moneyToReceive</c> (оплачен ли заказ) и
/// <c>gw-calcservice/costCalcByOrder</c> (сколько и платит ли отправитель).
/// </summary>
public sealed class PaymentDebtService(IEk5GatewayClient gateway) : IPaymentDebtService
{
    public async Task<PaymentDebtResult> GetAsync(string orderNumber, CancellationToken ct = default)
    {
        try
        {
            var money = await MoneyToReceiveReply.GetAsync(gateway, orderNumber, ct);
            if (money.IsPaid)
                return PaymentDebtResult.Paid();

            var path = "gw-calcservice/costCalcByOrder?orderNumber=" + Uri.EscapeDataString(orderNumber.Trim());
            var cost = CashDeskReplies.Read<CostCalcReply>(await gateway.GetRawAsync(path, ct), path);
            // Payment is required only when the sender must pay and the sum is positive. For
            // example, ForPayment 0 with the sender flag set still counts as paid.
            return cost is { IsRequiredPaymentBySender: true, ForPayment: > 0 }
                ? PaymentDebtResult.PaymentRequired(cost.ForPayment, true, cost.Currency)
                : PaymentDebtResult.Paid(cost.ForPayment);
        }
        catch (HttpRequestException ex)
        {
            return PaymentDebtResult.Unavailable(CashDeskReplies.ErrorText(ex, "Не удалось проверить долг отправителя"));
        }
    }

    private sealed record CostCalcReply(decimal ForPayment, bool IsRequiredPaymentBySender, string? Currency);
}
