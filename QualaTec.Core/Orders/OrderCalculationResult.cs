/*
 * Parsed result of a tariff calculation: an optional insurance quote and mandatory box, a catalog
 * of additional service options, extra cost lines, and nullable total and delivery costs. Each
 * option derives its UI hints from ParameterCode and GroupCodes: whether to show a quantity field,
 * which unit to show, and whether it belongs to the packaging catalog.
 */
namespace QualaTec.Core.Orders;

/// <summary>Страховка по номиналу — распарситая из ответа расчёта (не хардкод 250₽/350₽).</summary>
public sealed class OrderInsuranceQuote
{
    /// <summary>
    /// Name defaults to "Страховка" when not set; the required flag, minimum declared cost and fee
    /// must be supplied.
    /// </summary>
    public string Name { get; init; } = "Страховка";
    public required bool Required { get; init; }
    public required decimal MinDeclaredCost { get; init; }
    public required decimal Fee { get; init; }
}

/// <summary>Обязательная упаковка (уплотнитель/пакет) при оформлении приёмки.</summary>
public sealed class OrderPackageBoxQuote
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required decimal Fee { get; init; }
}

public sealed class OrderAdditionalServiceOption
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Selected and Required default to false and Price to 0 when the parsed response leaves them
    /// unset.
    /// </summary>
    public bool Selected { get; init; }
    public bool Required { get; init; }
    public decimal Price { get; init; }

    /// <summary>Показывать поле количества: шт / м / ₽ / дн. (не только для strengthening/reusablePackaging).</summary>
    public bool HasQuantityParameter
    {
        get
        {
            // Only the four listed codes count, compared case-sensitively; null or any other code
            // hides the quantity field.
            return ParameterCode is "count" or "meters" or "price" or "days";
        }
    }

    /// <summary>
    /// Falls back to "шт" for null or unknown codes, even when HasQuantityParameter is false, so
    /// read it only together with that flag.
    /// </summary>
    public string QuantityUnitHint => ParameterCode switch
    {
        "meters" => "м",
        "price" => "₽",
        "days" => "дн.",
        _ => "шт"
    };

    /// <summary>Только упаковка/изоляция с параметром «кол-во» — не страховку и не спец-услуги с лимитом дней.</summary>
    public bool IsPackagingCatalogItem =>
        !string.Equals(Code, "insurance", StringComparison.OrdinalIgnoreCase)
        && HasQuantityParameter
        && GroupCodes.Any(g =>
            string.Equals(g, "package", StringComparison.OrdinalIgnoreCase)
            || string.Equals(g, "recommendedPackaging", StringComparison.OrdinalIgnoreCase)
            || string.Equals(g, "top5", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// IsPackagingCatalogItem is true only for an option that is not insurance, has a quantity
    /// parameter, and has one of the groups package, recommendedPackaging or top5 (compared
    /// ignoring case). An empty GroupCodes therefore never qualifies.
    /// </summary>
    public IReadOnlyList<string> GroupCodes { get; init; } = Array.Empty<string>();
    public string? ParameterCode { get; init; }
    public string? ParameterType { get; init; }
    public string? ParameterValue { get; init; }
}

/// <summary>
/// One cost line from the calculation, with a required code, name and amount.
/// </summary>
public sealed class OrderCalculationExtraLine
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required decimal Cost { get; init; }
}

/// <summary>Распарсенный ответ POST /calc/calculate/tariff.</summary>
public sealed class OrderCalculationResult
{
    public OrderInsuranceQuote? Insurance { get; init; }
    public OrderPackageBoxQuote? MandatoryBox { get; init; }
    public IReadOnlyList<OrderAdditionalServiceOption> AdditionalServices { get; init; } = Array.Empty<OrderAdditionalServiceOption>();

    /// <summary>Строки стоимости из документа — уплотнитель, забор на дом, страховка отдельной строкой.</summary>
    public IReadOnlyList<OrderCalculationExtraLine> ExtraLines { get; init; } = Array.Empty<OrderCalculationExtraLine>();

    /// <summary>
    /// Both costs are nullable, so an unset value stays distinct from a zero cost.
    /// </summary>
    public decimal? TotalCost { get; init; }
    public decimal? DeliveryCost { get; init; }
}
