using QualaTec.Core.Orders;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Полная расшифровка «Баланса по заказу» для оплаты (GET moneyToReceive v4 + gw-calcservice costCalcByOrder).
/// </summary>
public interface IPaymentDebtService
{
    /// <summary>
    /// Combines moneyToReceive and costCalcByOrder into one debt breakdown.
    /// </summary>
    Task<PaymentDebtResult> GetAsync(string orderNumber, CancellationToken ct = default);
}
