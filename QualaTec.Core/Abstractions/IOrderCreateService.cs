using QualaTec.Core.Orders;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Создание заказа в SDEK EK5.
/// </summary>
public interface IOrderCreateService
{
    /// <summary>
    /// Creates the order; the returned result reports the outcome.
    /// </summary>
    Task<OrderCreateResult> CreateAsync(OrderCreateRequest request, CancellationToken ct = default);
}
