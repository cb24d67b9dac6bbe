/*
 * Filters and ranks acceptance offices for autocomplete. A term under two characters returns every
 * office unchanged. A longer term keeps the offices whose code, name or address contains it
 * (ignoring case) and orders them by where the match was found.
 */
namespace QualaTec.Core.Orders;

/// <summary>Офис приёма: фильтр по коду / имени / адресу; при коротком вводе — весь список.</summary>
public static class OfficeAutocompleteRules
{
    public static IReadOnlyList<OfficeSuggestion> FilterAndRank(
        IEnumerable<OfficeSuggestion> items,
        string? term)
    {
        // Reuses the input when it is already a list, so a lazy sequence is enumerated only once.
        var list = items as IList<OfficeSuggestion> ?? items.ToList();
        var needle = term?.Trim() ?? string.Empty;
        // Length is measured after trimming, so " a " returns all offices, in their original
        // order.
        if (needle.Length < 2)
            return list.Count == 0 ? Array.Empty<OfficeSuggestion>() : list.ToList();

        // Sort order: offices whose address contains the term come first, then code hits, then
        // name hits, with ties broken by code ignoring case. For "len", an office with "Lenina" in
        // its address ranks above one with "Len" only in its name.
        return list
            .Where(o => Matches(o, needle))
            .OrderByDescending(o => !string.IsNullOrWhiteSpace(o.Address)
                && o.Address.Contains(needle, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(o => o.Code.Contains(needle, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(o => o.Name.Contains(needle, StringComparison.OrdinalIgnoreCase))
            .ThenBy(o => o.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A blank needle matches every office. The address is checked only when it is present.
    /// </summary>
    public static bool Matches(OfficeSuggestion office, string needle) =>
        string.IsNullOrWhiteSpace(needle)
        || office.Code.Contains(needle, StringComparison.OrdinalIgnoreCase)
        || office.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
        || (!string.IsNullOrWhiteSpace(office.Address)
            && office.Address.Contains(needle, StringComparison.OrdinalIgnoreCase));
}
