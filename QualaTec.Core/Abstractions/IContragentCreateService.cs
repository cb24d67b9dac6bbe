/*
 * Exposes one asynchronous call that takes a request describing a private-person contractor and
 * returns the creation result.
 */
using QualaTec.Core.Orders;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Создание физлица в web.torrirel.ru catContractor.</summary>
public interface IContragentCreateService
{
    Task<CreateIndividualContragentResult> CreateIndividualAsync(
        CreateIndividualContragentRequest request,
        CancellationToken ct = default);
}
