/*
 * Carries warehouse sync progress reports and the final sync outcome. The outcome holds counts of
 * synced, cached and found orders, plus flags for offline cache use and session recovery.
 */
namespace QualaTec.Core.Orders;

public sealed class WarehouseSyncProgress
{
    public required string Phase { get; init; }
    public required string Message { get; init; }
    public int Current { get; init; }
    public int Total { get; init; }
    /// <summary>
    /// A total of zero or less means the total is unknown. Example: Total 0 is shown as
    /// indeterminate.
    /// </summary>
    public bool IsIndeterminate => Total <= 0;
}

public sealed class WarehouseSyncResult
{
    public required int SyncedCount { get; init; }
    public required int CachedCount { get; init; }
    public int RemoteFoundCount { get; init; }
    public int DetailsCachedCount { get; init; }
    public int PrintFormsCachedCount { get; init; }
    public bool UsedOfflineCache { get; init; }
    public bool RequiresSessionRecovery { get; init; }
    public string? Message { get; init; }
}
