/*
 * A request for acceptance-office suggestions in a city for a given service, and the suggested
 * offices that come back. Each suggestion can build its own list label.
 */
namespace QualaTec.Core.Orders;

public sealed class OfficeAutocompleteRequest
{
    public required string CityCode { get; init; }
    public required string GeneralServiceId { get; init; }
    public string Term { get; init; } = string.Empty;
    /// <summary>
    /// Defaults are a limit of 30 offices, hand-out enabled, an empty term and zero sizes, unless
    /// the caller sets them.
    /// </summary>
    public int Limit { get; init; } = 30;
    public bool IsHandOut { get; init; } = true;
    public decimal WeightKg { get; init; }
    public decimal LengthCm { get; init; }
    public decimal WidthCm { get; init; }
    public decimal HeightCm { get; init; }
    public bool IsReception { get; init; }
}

public sealed class OfficeSuggestion
{
    public required string OfficeId { get; init; }
    public required string Code { get; init; }
    public required string Name { get; init; }
    public string? Address { get; init; }
    public string? Type { get; init; }

    public decimal? WeightMin { get; init; }
    public decimal? WeightMax { get; init; }

    /// <summary>
    /// Produces "code · address" when the address is non-blank, for example "MOS13G · ul. Lenina
    /// 1". Otherwise it falls back to the trimmed name, and if that is blank too, to the raw code.
    /// </summary>
    public string ListLabel
    {
        get
        {
            var address = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
            if (!string.IsNullOrWhiteSpace(address))
                return $"{Code} · {address}";
            if (!string.IsNullOrWhiteSpace(Name))
                return Name.Trim();
            return Code;
        }
    }
}
