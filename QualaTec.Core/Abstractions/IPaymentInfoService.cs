using QualaTec.Core.Orders;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Оплата заказа отправителем в EK5 (GET …/money/moneyToReceive?orderNumber=v4).
/// </summary>
public interface IPaymentInfoService
{
    /// <summary>
    /// cachePayload may be null; it supplies locally cached order data when present.
    /// </summary>
    Task<PaymentInfoResult> GetAsync(
        string orderNumber,
        OrderCachePayload? cachePayload,
        CancellationToken ct = default);
}
