namespace QualaTec.Core.Orders;

/// <summary>Авто-обновление «Мой склад» при открытии окна — только если кэш устарел.</summary>
public static class WarehouseCacheRefreshRules
{
    /// <summary>
    /// No recorded sync always refreshes; otherwise the cache must be strictly older than
    /// refreshAfterMinutes, so a sync exactly 60 minutes ago does not trigger one.
    /// </summary>
    public static bool ShouldAutoRefresh(DateTime? lastSyncAtUtc, DateTime nowUtc, int refreshAfterMinutes)
        => !lastSyncAtUtc.HasValue
           || nowUtc - lastSyncAtUtc.Value > TimeSpan.FromMinutes(refreshAfterMinutes);
}
