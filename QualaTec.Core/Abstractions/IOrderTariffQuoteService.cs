/*
 * Turns one tariff quote request into a read-only list of tariff options for the user to choose
 * from.
 */
using QualaTec.Core.Orders;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Расчёт доступных тарифов по «Рассчитать доставку» (task / auto-order-task/task/quoteBatch).</summary>
public interface IOrderTariffQuoteService
{
    Task<IReadOnlyList<OrderTariffQuoteOption>> GetAvailableTariffsAsync(
        OrderTariffQuoteRequest request,
        CancellationToken ct = default);
}
