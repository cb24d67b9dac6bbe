/*
 * Accepts incoming cargo, either by cargo place id or as a whole single-place order, then
 * registers the accepted reference on a shelf code.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

public interface IReceivingService
{
    Task AcceptCargoPlaceAsync(string cargoPlaceId, CancellationToken ct = default);
    Task AcceptSinglePlaceOrderAsync(string orderNumber, CancellationToken ct = default);
    Task RegisterOnShelfAsync(string acceptedReference, string shelfCode, CancellationToken ct = default);
}
