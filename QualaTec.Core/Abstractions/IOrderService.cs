using QualaTec.Core.Orders;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Order lookup, detail loading and the local order cache.
/// </summary>
public interface IOrderService
{
    /// <summary>
    /// A null result means no order was found for the query.
    /// </summary>
    Task<OrderSummary?> FindByQueryAsync(string query, CancellationToken ct = default);
    Task<OrderSummary?> LoadDetailsAsync(string orderNumber, CancellationToken ct = default);
    /// <summary>v3 → при необходимости v5; пустой moveCity обогащается v3 (PVZ-отправителя).</summary>
    Task<OrderSummary?> LoadAndCacheWarehouseDetailsAsync(string orderNumber, CancellationToken ct = default);

    /// <summary>
    /// Дополняет заказы из карточки консультации (без сканирования) full-данными v5/v3, если из закупки
    /// остались заглушки PVZ вместо реальных офисов и привязки.
    /// </summary>
    Task<OrderSummary?> EnrichConsultationDetailsAsync(string orderNumber, CancellationToken ct = default);
    /// <summary>
    /// A null result means nothing is cached for this order number.
    /// </summary>
    Task<OrderSummary?> TryGetCachedDetailsAsync(string orderNumber, CancellationToken ct = default);
    /// <summary>
    /// Pending orders come back as a read-only list, which may be empty.
    /// </summary>
    Task<IReadOnlyList<OrderSummary>> GetPendingAsync(CancellationToken ct = default);
    Task<OrderSummary?> GetCachedAsync(string orderNumber, CancellationToken ct = default);
    Task<OrderCachePayload?> GetCachedPayloadAsync(string orderNumber, CancellationToken ct = default);
    /// <summary>
    /// Stores a newly created outbound order in the local cache.
    /// </summary>
    Task CacheCreatedOutboundAsync(OrderSummary summary, CancellationToken ct = default);
}
