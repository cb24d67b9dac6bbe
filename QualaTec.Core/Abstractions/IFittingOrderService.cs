/*
 * Keeps the list of orders on fitting. Orders are added, updated, marked as awaiting
 * cash-on-delivery payment, listed, and removed by order number.
 */
using QualaTec.Core.Orders;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Список заказов на примерке (локальный JSON).</summary>
public interface IFittingOrderService
{
    Task<AddFittingResult> AddAsync(OrderSummary order, CancellationToken ct = default);
    /// <summary>
    /// Removes an order by its number only. allowPendingCodPayment stays false unless the caller
    /// passes it.
    /// </summary>
    Task<bool> RemoveAsync(string orderNumber, bool allowPendingCodPayment = false, CancellationToken ct = default);
    Task MarkCodPaymentPendingAsync(OrderSummary order, CancellationToken ct = default);
    Task UpdateMetadataAsync(OrderSummary order, CancellationToken ct = default);
    Task<IReadOnlyList<OrderSummary>> GetAllAsync(CancellationToken ct = default);
}
