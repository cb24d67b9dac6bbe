/*
 * Lists fixed box sizes with weight limits and finds the boxes that can hold an item. FindFitting
 * keeps, in list order, the boxes that pass Fits and, if a weight is given, MaxWeightKg. Fits
 * ignores orientation: it sorts the item's sides and the box's sides longest first and compares
 * them pair by pair.
 */
namespace QualaTec.Core.Orders;

/// <summary>Короб «Почтовая посылочка» СДЭК.</summary>
public sealed record CreateOrderPosylochkaBox(
    string Code,
    int LengthCm,
    int WidthCm,
    int HeightCm,
    decimal MaxWeightKg);

/// <summary>
/// Фиксированные размеры коробов «Почтовая посылочка» (данные СДЭК).
/// </summary>
public static class CreateOrderPosylochkaBoxes
{
    /// <summary>Все размеры вместились (по отсортированным сторонам).</summary>
    public static bool Fits(
        CreateOrderPosylochkaBox box,
        decimal lengthCm,
        decimal widthCm,
        decimal heightCm)
    {
        // Example: an item of 35×20×10 fits box L (31×25×38, sorted 38, 31, 25), because 35≤38,
        // 20≤31 and 10≤25, even though 35 exceeds the stated length of 31.
        var dims = new[] { lengthCm, widthCm, heightCm }.OrderByDescending(x => x).ToArray();
        var caps = new[]
        {
            (decimal)box.LengthCm,
            (decimal)box.WidthCm,
            (decimal)box.HeightCm,
        }
            .OrderByDescending(x => x)
            .ToArray();

        return dims[0] <= caps[0] && dims[1] <= caps[1] && dims[2] <= caps[2];
    }

    /// <summary>Подходящие по габаритам (и по весу, если задан) короба.</summary>
    public static IReadOnlyList<CreateOrderPosylochkaBox> FindFitting(
        decimal lengthCm,
        decimal widthCm,
        decimal heightCm,
        decimal? weightKg = null)
    {
        // With no weight, only dimensions are checked, and the result can be empty.
        return All
            .Where(
                b =>
                    Fits(b, lengthCm, widthCm, heightCm)
                    && (!weightKg.HasValue || weightKg.Value <= b.MaxWeightKg))
            .ToList();
    }

    public static IReadOnlyList<CreateOrderPosylochkaBox> All { get; } =
    [
        new("XS", 17, 12, 9, 0.5m),
        new("S", 23, 19, 10, 2m),
        new("M", 33, 25, 15, 5m),
        new("L", 31, 25, 38, 12m),
        new("XL", 60, 35, 30, 18m),
    ];
}
