/*
 * Holds a fixed list of package size presets and looks one up by code. Each preset has a code, a
 * display title, a capacity hint, dimensions in centimetres and a suggested weight in kilograms.
 * FindByCode returns null for a null, empty or whitespace code.
 */
namespace QualaTec.Core.Orders;

/// <summary>Пресет габаритов упаковки СДЭК (см) и ориентир веса.</summary>
public sealed record CreateOrderPackageSizePreset(
    string Code,
    string Title,
    string CapacityHint,
    int LengthCm,
    int WidthCm,
    int HeightCm,
    decimal SuggestedWeightKg);

/// <summary>
/// Размеры упаковки из официальной линейки СДЭК:
/// https://www.torrirel.ru/ru/package/
/// </summary>
public static class CreateOrderPackageSizePresets
{
    public const string CatalogUrl = "https://www.torrirel.ru/ru/package/";

    /// <summary>
    /// The codes here are distinct even ignoring case, so FindByCode matches at most one preset. In
    /// the box entries, Title carries the weight limit and CapacityHint the dimensions as text.
    /// </summary>
    public static IReadOnlyList<CreateOrderPackageSizePreset> All { get; } =
    [
        new("docs-a4", "Конверт А4", "документы", 34, 27, 2, 0.1m),
        new("docs-box", "Документы", "до 6 кг", 36, 29, 7, 6m),
        new("xs", "XS", "до 0,5 кг", 17, 12, 9, 0.5m),
        new("s", "S", "до 2 кг", 23, 19, 10, 2m),
        new("m", "M", "до 5 кг", 33, 25, 15, 5m),
        new("l", "L", "до 12 кг", 31, 25, 38, 12m),
        new("xl", "XL", "до 18 кг", 60, 35, 30, 18m),
        new("box2", "До 2 кг", "34×24×10", 34, 24, 10, 2m),
        new("box10", "До 10 кг", "40×35×28", 40, 35, 28, 10m),
        new("box20", "До 20 кг", "47×40×43", 47, 40, 43, 20m),
    ];

    /// <summary>
    /// Matching is ordinal and ignores case, so "XL" finds "xl", and an unknown code gives null.
    /// </summary>
    public static CreateOrderPackageSizePreset? FindByCode(string? code) =>
        string.IsNullOrWhiteSpace(code)
            ? null
            : All.FirstOrDefault(
                p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
}
