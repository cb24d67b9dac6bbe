/*
 * Posts the phone digits, city, upper-cased client type and limit to the contractor search, and
 * returns the suggestions as the gateway typed them, or an empty list when the reply is empty.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>Контрагенты по цифрам телефона в городе: backend-gw <c>catContractor/search</c>.</summary>
public sealed class ContragentAutocompleteService(IEk5GatewayClient gateway) : IContragentAutocompleteService
{
    private sealed record SearchBody(string PhoneDigits, string CityUuid, string ClientType, int Limit);

    /// <summary>
    /// ClientType is sent as its enum name in upper case.
    /// </summary>
    public async Task<IReadOnlyList<ContragentSuggestion>> SearchAsync(ContragentAutocompleteRequest request, CancellationToken ct = default) =>
        await gateway.PostAsync<SearchBody, List<ContragentSuggestion>>(
            "catContractor/search",
            new SearchBody(request.PhoneDigits, request.CityUuid, request.ClientType.ToString().ToUpperInvariant(), request.Limit),
            ct) ?? [];
}
