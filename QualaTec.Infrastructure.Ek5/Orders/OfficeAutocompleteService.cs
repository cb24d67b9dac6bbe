/*
 * Builds a query string from the request, sends it as a GET and turns the JSON reply into office
 * suggestions, giving an empty list when the body is empty or null.
 */
using System.Globalization;
using System.Text.Json;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>Пункты выдачи города для выбранной услуги: backend-gw <c>personal/office-autocomplete</c>.</summary>
public sealed class OfficeAutocompleteService(IEk5GatewayClient gateway) : IOfficeAutocompleteService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<OfficeSuggestion>> SearchAsync(OfficeAutocompleteRequest request, CancellationToken ct = default)
    {
        // The invariant culture keeps a dot as the decimal separator, so 1.5 kg goes as weight=1.5
        // even where the current culture would write 1,5.
        static string Invariant(decimal value) => value.ToString(CultureInfo.InvariantCulture);
        // Text fields are escaped, and booleans go as lowercase true or false rather than the True
        // or False of bool.ToString.
        var query = string.Join("&",
            $"cityCode={Uri.EscapeDataString(request.CityCode)}",
            $"generalServiceId={Uri.EscapeDataString(request.GeneralServiceId)}",
            $"term={Uri.EscapeDataString(request.Term)}",
            $"limit={request.Limit}",
            $"isHandOut={(request.IsHandOut ? "true" : "false")}",
            $"isReception={(request.IsReception ? "true" : "false")}",
            $"weight={Invariant(request.WeightKg)}",
            $"length={Invariant(request.LengthCm)}",
            $"width={Invariant(request.WidthCm)}",
            $"height={Invariant(request.HeightCm)}");
        var json = await gateway.GetRawAsync("personal/office-autocomplete?" + query, ct);
        return string.IsNullOrWhiteSpace(json)
            ? []
            : JsonSerializer.Deserialize<List<OfficeSuggestion>>(json, JsonOptions) ?? [];
    }
}
