/*
 * Asks the gateway what the recipient owes for an order and maps the reply onto a
 * PaymentInfoResult. MoneyToReceiveReply builds the escaped query path and reads the raw reply
 * through CashDeskReplies.Read, then GetAsync checks paid first and then whether payment is
 * allowed. A GatewayClientException gives Unavailable with the gateway text, and an
 * HttpRequestException gives Unknown.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Cashbox;

/// <summary>
/// Что получатель платит на стойке: <c>money/moneyToReceive?orderNumber=</c>. Статус — как в
/// <see cref="PaymentInfoStatus"/>: <c>orderState="paid"</c> — Paid, <c>resultPayment="PAYMENT_ALLOWED"</c> —
/// PaymentRequired, любой другой ответ — Unavailable, нет ответа — Unknown.
/// </summary>
public sealed class PaymentInfoService(IEk5GatewayClient gateway) : IPaymentInfoService
{
    /// <summary>Суммы берутся только из ответа ЭК5; кэш заказа для них не нужен.</summary>
    public async Task<PaymentInfoResult> GetAsync(string orderNumber, OrderCachePayload? cachePayload, CancellationToken ct = default)
    {
        MoneyToReceiveReply reply;
        try
        {
            reply = await MoneyToReceiveReply.GetAsync(gateway, orderNumber, ct);
        }
        catch (GatewayClientException ex)
        {
            return PaymentInfoResult.Unavailable(CashDeskReplies.ErrorText(ex, "Не удалось проверить оплату"));
        }
        catch (HttpRequestException)
        {
            // An HttpRequestException means no usable answer arrived, so the status stays Unknown
            // rather than Unavailable.
            return new PaymentInfoResult { Status = PaymentInfoStatus.Unknown, PrimaryMessage = "ЭК5 не ответил на проверку оплаты" };
        }

        // Paid is checked before resultPayment, so an order marked paid is reported Paid whatever
        // resultPayment says.
        if (reply.IsPaid)
            return PaymentInfoResult.Paid(reply.TotalAtDelivery, reply.Message);
        return reply.ResultPayment == "PAYMENT_ALLOWED"
            ? PaymentInfoResult.PaymentRequired(reply.TotalAtDelivery, reply.Message, reply.PaymentForGoods,
                reply.AddPaymentForDelivery, reply.TotalCashOnDelivery, reply.OrderTypeCode)
            : PaymentInfoResult.Unavailable(reply.Message);
    }
}

/// <summary>Ответ <c>money/moneyToReceive</c> (v4).</summary>
internal sealed record MoneyToReceiveReply(
    string? OrderState,
    string? ResultPayment,
    decimal PaymentForGoods,
    decimal AddPaymentForDelivery,
    decimal TotalCashOnDelivery,
    decimal TotalAtDelivery,
    string? OrderTypeCode,
    string? Message)
{
    /// <summary>
    /// The comparison ignores case, so "Paid" or "PAID" also count; a null state is not paid.
    /// </summary>
    public bool IsPaid => string.Equals(OrderState, "paid", StringComparison.OrdinalIgnoreCase);

    public static async Task<MoneyToReceiveReply> GetAsync(IEk5GatewayClient gateway, string orderNumber, CancellationToken ct)
    {
        // The order number is trimmed and escaped, so spaces around a scanned number do not reach
        // the query.
        var path = "money/moneyToReceive?orderNumber=" + Uri.EscapeDataString(orderNumber.Trim());
        return CashDeskReplies.Read<MoneyToReceiveReply>(await gateway.GetRawAsync(path, ct), path);
    }
}
