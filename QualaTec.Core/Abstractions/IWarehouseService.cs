/*
 * Reads the locally cached warehouse order list and its counters. SyncAsync refreshes the cache,
 * reporting progress and returning a sync result.
 */
using QualaTec.Core.Orders;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Список заказов «На складе» (локальный JSON).</summary>
public interface IWarehouseService
{
    Task<IReadOnlyList<OrderSummary>> GetCachedAtOfficeAsync(CancellationToken ct = default);
    Task<int> GetReadyForIssueCountAsync(CancellationToken ct = default);
    Task<int> GetCourierAssemblyCountAsync(CancellationToken ct = default);
    Task<int> GetAttentionCountAsync(CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a missing last sync time.
    /// </summary>
    Task<DateTime?> GetLastWarehouseSyncAtAsync(CancellationToken ct = default);
    Task<WarehouseSyncResult> SyncAsync(IProgress<WarehouseSyncProgress>? progress = null, CancellationToken ct = default);
}
