using QualaTec.Core.Orders;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Глобальный поиск городов (автокомплит геолокаций, как web.torrirel.ru poi/findCityList).</summary>
public interface ILocalityService
{
    /// <param name="query">Минимум 3 символа.</param>
    Task<IReadOnlyList<LocalityCitySuggestion>> SearchCitiesAsync(
        string query,
        int limit = 30,
        CancellationToken ct = default);
}
