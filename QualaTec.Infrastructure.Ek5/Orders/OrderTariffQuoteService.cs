/*
 * Asks the gateway for the tariffs of a route by posting the request as is; a null response or a
 * null list becomes an empty list.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>Тарифы маршрута с ценой и сроком: backend-gw <c>auto-order-task/task/quoteBatch</c>.</summary>
public sealed class OrderTariffQuoteService(IEk5GatewayClient gateway) : IOrderTariffQuoteService
{
    /// <summary>
    /// Describes only the part of the response body that is used here.
    /// </summary>
    private sealed record QuoteBatchResponse(List<OrderTariffQuoteOption>? Tariffs);

    public async Task<IReadOnlyList<OrderTariffQuoteOption>> GetAvailableTariffsAsync(
        OrderTariffQuoteRequest request,
        CancellationToken ct = default) =>
        (await gateway.PostAsync<OrderTariffQuoteRequest, QuoteBatchResponse>("auto-order-task/task/quoteBatch", request, ct))?.Tariffs ?? [];
}
