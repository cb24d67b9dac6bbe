/*
 * Serves waybill PDFs by order number from a cache. One call only reads the cache, one reads or
 * fetches, and one prefetches many orders.
 */
using QualaTec.Core.Orders;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Кэш накладных. Первая склейка — pending_print, повтор — warehouse_prefetch.
/// </summary>
public interface IOrderPrintCacheService
{
    /// <summary>
    /// Returns null when nothing is cached, whereas GetOrFetchWaybillAsync returns non-null bytes.
    /// </summary>
    Task<byte[]?> TryGetCachedWaybillAsync(string orderNumber, CancellationToken ct = default);

    Task<byte[]> GetOrFetchWaybillAsync(string orderNumber, CancellationToken ct = default);

    Task<int> PrefetchWaybillsAsync(
        IEnumerable<string> orderNumbers,
        IProgress<WarehouseSyncProgress>? progress = null,
        CancellationToken ct = default);
}
