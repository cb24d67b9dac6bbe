using QualaTec.Core.Orders;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Поиск контрагентов для автокомплита в визарде создания заказа (web.torrirel.ru catContractor).</summary>
public interface IContragentAutocompleteService
{
    /// <summary>
    /// Results feed the create-order wizard autocomplete; an empty list means nothing matched.
    /// </summary>
    Task<IReadOnlyList<ContragentSuggestion>> SearchAsync(
        ContragentAutocompleteRequest request,
        CancellationToken ct = default);
}
