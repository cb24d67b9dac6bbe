/*
 * Holds a single create-order wizard draft: GetAsync returns it or null, SaveAsync writes a state,
 * ClearAsync drops it, and HasProgressAsync answers with a flag.
 */
using QualaTec.Core.Orders;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Черновик оформления заказа до отправки в TORRIREL.</summary>
public interface ICreateOrderDraftService
{
    Task<CreateOrderWizardDraftState?> GetAsync(CancellationToken ct = default);

    Task<bool> HasProgressAsync(CancellationToken ct = default);

    Task SaveAsync(CreateOrderWizardDraftState state, CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);
}
