/*
 * Defines the input for a tariff quote and one quoted option. The option classifies itself by
 * case-insensitive checks on Name, ModeName, ModeCode and TransportType, and builds transport,
 * duration, cost and subtitle labels from stored values on each read.
 */
namespace QualaTec.Core.Orders;

public sealed class OrderTariffQuoteRequest
{
    public required string SenderCityUuid { get; init; }
    public string? SenderOfficeUuid { get; init; }
    public required string ReceiverCityUuid { get; init; }
    public required decimal WeightKg { get; init; }
    public decimal LengthCm { get; init; }
    public decimal WidthCm { get; init; }
    public decimal HeightCm { get; init; }
    public IReadOnlyList<string> AdditionalServiceAliases { get; init; } = Array.Empty<string>();
    public bool SenderIsPrivatePerson { get; init; } = true;
    public bool ReceiverIsPrivatePerson { get; init; } = true;
}

public sealed class OrderTariffQuoteOption
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required string ModeCode { get; init; }
    public required string ModeName { get; init; }
    public string? GeneralServiceId { get; init; }
    public required decimal Cost { get; init; }
    public int? DurationMin { get; init; }
    public int? DurationMax { get; init; }
    public string? TransportType { get; init; }
    public string? CalcMode { get; init; }
    public string? ManagerSpeedNote { get; init; }

    /// <summary>Признак «до двери» из ответа API; null, если API его не прислал.</summary>
    public bool? QuoteIsToDoorFromApi { get; init; }

    public bool IsAir => string.Equals(TransportType, "AIR", StringComparison.OrdinalIgnoreCase);

    public bool IsLand => string.Equals(TransportType, "LAND", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Either condition is enough: a mode name containing the door word, or one of the four listed
    /// mode codes.
    /// </summary>
    public bool IsToDoor =>
        ModeName.Contains("дверь", StringComparison.OrdinalIgnoreCase)
        || ModeCode is "1" or "2" or "3" or "8";

    public bool IsToPostamat => ModeName.Contains("постамат", StringComparison.OrdinalIgnoreCase);

    public bool IsPosylochka => Name.Contains("Посылочка", StringComparison.OrdinalIgnoreCase);

    public bool IsMagistralExpress =>
        Name.Contains("магистральн", StringComparison.OrdinalIgnoreCase)
        && Name.Contains("экспресс", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only for names with one of the express words when none of IsToDoor, IsToPostamat,
    /// IsPosylochka or IsMagistralExpress holds, so a Magistral express name is excluded despite
    /// containing the express word.
    /// </summary>
    public bool IsExpressToWarehouse =>
        !IsToDoor
        && !IsToPostamat
        && !IsPosylochka
        && !IsMagistralExpress
        && (Name.Contains("экспресс", StringComparison.OrdinalIgnoreCase)
            || Name.Contains("express", StringComparison.OrdinalIgnoreCase)
            || Name.Contains("сверхбыстр", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// AIR and LAND in any case get fixed labels, any other non-blank type is shown verbatim, and
    /// null or blank gives an empty string.
    /// </summary>
    public string TransportLabel => TransportType switch
    {
        var t when string.Equals(t, "AIR", StringComparison.OrdinalIgnoreCase) => "Авиа",
        var t when string.Equals(t, "LAND", StringComparison.OrdinalIgnoreCase) => "Наземка",
        var t when !string.IsNullOrWhiteSpace(t) => t!,
        _ => string.Empty
    };

    /// <summary>
    /// Equal bounds give one number, e.g. 3 and 3 give "3 дн.", different bounds a range, e.g. 2
    /// and 4 give "2–4 дн.", and two nulls an empty string.
    /// </summary>
    public string DurationLabel => DurationMin is not null || DurationMax is not null
        ? DurationMin == DurationMax
            ? $"{DurationMin} дн."
            : $"{DurationMin}–{DurationMax} дн."
        : string.Empty;

    /// <summary>
    /// Shows up to two decimals with trailing zeros dropped, so 350.00 prints as 350 and 350.50 as
    /// 350.5, with the current culture's separator.
    /// </summary>
    public string CostLabel => $"{Cost:0.##} ₽";

    /// <summary>
    /// Prefers the lower bound, falls back to the upper, and is null when both are missing.
    /// </summary>
    public int? TypicalDurationDays => DurationMin ?? DurationMax;

    /// <summary>
    /// Joins mode name and duration label with a middle dot, skipping blank parts, so an option
    /// without a duration shows just the mode name.
    /// </summary>
    public string Subtitle
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(ModeName))
            {
                parts.Add(ModeName);
            }

            if (!string.IsNullOrWhiteSpace(DurationLabel))
            {
                parts.Add(DurationLabel);
            }

            return string.Join(" · ", parts);
        }
    }
}
