using QualaTec.Core.Orders;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Поиск ПВЗ/реф.ПВЗ для выбора в калькуляторе тарифов (GET …/personal/office-autocomplete).</summary>
public interface IOfficeAutocompleteService
{
    /// <summary>
    /// Suggests pickup points for the tariff calculator; an empty list means no match.
    /// </summary>
    Task<IReadOnlyList<OfficeSuggestion>> SearchAsync(
        OfficeAutocompleteRequest request,
        CancellationToken ct = default);
}
