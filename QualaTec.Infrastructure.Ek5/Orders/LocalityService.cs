/*
 * Searches cities by name through the gateway and deserializes the reply into city suggestions.
 */
using System.Text.Json;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>Поиск городов через backend-gw <c>catalog/suggest-v4</c>.</summary>
public sealed class LocalityService(IEk5GatewayClient gateway) : ILocalityService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>A query shorter than 3 characters gives an empty list without a request.</summary>
    public async Task<IReadOnlyList<LocalityCitySuggestion>> SearchCitiesAsync(string query, int limit = 30, CancellationToken ct = default)
    {
        var text = query?.Trim() ?? string.Empty;
        // Length is counted after trimming, so " ab " is two characters and returns nothing
        // without a request.
        if (text.Length < 3)
            return [];

        // The query text is escaped, while limit is passed as given.
        var json = await gateway.GetRawAsync($"catalog/suggest-v4?query={Uri.EscapeDataString(text)}&limit={limit}", ct);
        // An empty body and a JSON null both give an empty list.
        return string.IsNullOrWhiteSpace(json)
            ? []
            : JsonSerializer.Deserialize<List<LocalityCitySuggestion>>(json, JsonOptions) ?? [];
    }
}
