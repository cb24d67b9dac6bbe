using QualaTec.Core.Orders;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Расчёт стоимости заказа для предварительных оценок.
/// </summary>
public interface IOrderCalculationService
{
    /// <summary>
    /// Gives a preliminary price estimate only; it does not create an order.
    /// </summary>
    Task<OrderCalculationResult> CalculateAsync(OrderCalculationRequest request, CancellationToken ct = default);
}
