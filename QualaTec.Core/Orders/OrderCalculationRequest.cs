namespace QualaTec.Core.Orders;

public sealed class OrderCalculationRequest
{
    /// <summary>POST /calc/calculate/tariff — поле type: 1 инет-магазин · 2 документы · 3 посылка.</summary>
    public required string TariffTypeCode { get; init; }

    /// <summary>mode.code: 1 дверь-дверь · 2 дверь-склад · 3 склад-дверь · 4 склад-склад.</summary>
    public required string CalcMode { get; init; }

    /// <summary>
    /// Weight is required; a size left unset stays 0.
    /// </summary>
    public required decimal WeightKg { get; init; }
    public decimal LengthCm { get; init; }
    public decimal WidthCm { get; init; }
    public decimal HeightCm { get; init; }

    /// <summary>
    /// Aliases that must be requested for the option catalog, e.g. CARD_CASH before Mir-card choices.
    /// These are request metadata, not fabricated response options.
    /// </summary>
    public IReadOnlyList<string> AdditionalServiceAliases { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Request parameters selected by the operator before recalculation. The official response does
    /// not return these values back as numeric services.
    /// </summary>
    public IReadOnlyList<OrderAdditionalServiceSelection> AdditionalServices { get; init; } = Array.Empty<OrderAdditionalServiceSelection>();

    public required string SenderCityUuid { get; init; }
    public string? SenderOfficeUuid { get; init; }
    public required string ReceiverCityUuid { get; init; }

    /// <summary>
    /// Null means no declared cost was given, which is different from a declared value of 0.
    /// </summary>
    public decimal? DeclaredCost { get; init; }
}

public sealed class OrderAdditionalServiceSelection
{
    public required string Alias { get; init; }
    public string? ParameterValue { get; init; }
}
