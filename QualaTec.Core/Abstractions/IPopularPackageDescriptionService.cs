/*
 * Counts how often each package description is used. GetTopAsync returns the leading ones, 10 by
 * default, and RemoveAsync drops a description.
 */
using QualaTec.Core.Orders;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Локальный счётчик описаний места (до 10 плиток в визарде создания заказа).</summary>
public interface IPopularPackageDescriptionService
{
    Task<IReadOnlyList<PopularPackageDescription>> GetTopAsync(int limit = 10,
        CancellationToken ct = default);

    Task RecordUsageAsync(string description, CancellationToken ct = default);

    Task RemoveAsync(string description, CancellationToken ct = default);
}
