/*
 * Creates an individual contractor: the phone is reduced to national digits, the body is posted,
 * and an empty reply becomes InvalidOperationException. A gateway error whose body carries danger
 * or error alerts is rethrown as ArgumentException with the first alert text, and any other
 * gateway error passes through unchanged.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>Новое физлицо в справочнике контрагентов: backend-gw <c>catContractor/create</c>.</summary>
public sealed class ContragentCreateService(IEk5GatewayClient gateway) : IContragentCreateService
{
    private sealed record CreateBody(string Type, string Name, string Phone, string? CityCode, string? CityName);

    /// <summary>A refusal of EK5 comes as <see cref="ArgumentException"/> with its text.</summary>
    public async Task<CreateIndividualContragentResult> CreateIndividualAsync(
        CreateIndividualContragentRequest request,
        CancellationToken ct = default)
    {
        try
        {
            return await gateway.PostAsync<CreateBody, CreateIndividualContragentResult>(
                       "catContractor/create",
                       new CreateBody("INDIVIDUAL", request.Name, RussianPhoneInput.ExtractNationalDigits(request.PhoneNationalDigits), request.CityEk4Code, request.CityName),
                       ct)
                   ?? throw new InvalidOperationException("ЭК5 не вернул контрагента");
        }
        catch (GatewayClientException ex) when (Ek5Alerts.Read(ex.ResponseBody) is [var first, ..])
        {
            // Only the first alert becomes the message; the gateway exception is kept as
            // InnerException.
            throw new ArgumentException(first, ex);
        }
    }
}
