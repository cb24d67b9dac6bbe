/*
 * Tracks locally how often each city is chosen. RecordUsageAsync counts a choice, GetTopAsync
 * returns the leading cities, and RemoveAsync drops one.
 */
using QualaTec.Core.Orders;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Локальный счётчик выбора городов для страницы поиска консультаций (до 10 плиток).</summary>
public interface IPopularCityService
{
    /// <summary>
    /// limit defaults to 8, fewer than the ten tiles the summary allows.
    /// </summary>
    Task<IReadOnlyList<LocalityCitySuggestion>> GetTopAsync(int limit = 8,
        CancellationToken ct = default);

    Task RecordUsageAsync(LocalityCitySuggestion city, CancellationToken ct = default);

    Task RemoveAsync(LocalityCitySuggestion city, CancellationToken ct = default);
}
