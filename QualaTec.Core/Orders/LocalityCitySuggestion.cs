/*
 * A locality from the suggest catalog, cached for the order form. Its ChipLabel uses a non-blank
 * ShortName if there is one, and otherwise cuts Name at its first comma.
 */
namespace QualaTec.Core.Orders;

/// <summary>Населённый пункт из catalog/suggest-v4 (кэш для формы заказа).</summary>
public sealed class LocalityCitySuggestion
{
    public required string Uuid { get; init; }
    public required string Name { get; init; }
    /// <summary>Чип выбора, например «Тирасполь», без региона и страны.</summary>
    public string? ShortName { get; init; }
    public string? Ek4Code { get; init; }
    public string? CountryCode { get; init; }

    public string ChipLabel =>
        string.IsNullOrWhiteSpace(ShortName)
            ? ExtractShortName(Name)
            : ShortName.Trim();

    /// <summary>
    /// For example, "Tiraspol, Transnistria" gives "Tiraspol". Null or blank input gives an empty
    /// string, and a comma at index 0 keeps the whole trimmed text, because commaIndex must be
    /// greater than 0.
    /// </summary>
    public static string ExtractShortName(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return string.Empty;

        var trimmed = fullName.Trim();
        var commaIndex = trimmed.IndexOf(',');
        return commaIndex > 0
            ? trimmed[..commaIndex].Trim()
            : trimmed;
    }
}
