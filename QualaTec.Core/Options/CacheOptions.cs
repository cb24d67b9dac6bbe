namespace QualaTec.Core.Options;

public sealed class CacheOptions
{
    public const string SectionName = "Cache";

    /// <summary>
    /// Lifetime of cached order data in minutes.
    /// </summary>
    public int OrderTtlMinutes { get; set; } = 20;
    public int WarehouseTtlDays { get; set; } = 7;

    /// <summary>Автоматическое обновление вкладки «Мой склад» при открытии окна, минут.</summary>
    public int WarehouseAutoRefreshMinutes { get; set; } = 60;
}
