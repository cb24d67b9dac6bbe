using System.Text.Json;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>
/// Тексты ЭК5 из ответа с ошибкой: <c>alerts[]{type, msg}</c>, где type — danger или error.
/// </summary>
internal static class Ek5Alerts
{
    /// <summary>An empty list when the body is not JSON or holds no such alerts.</summary>
    public static IReadOnlyList<string> Read(string? json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json ?? string.Empty);
            if (!doc.RootElement.TryGetProperty("alerts", out var alerts) || alerts.ValueKind != JsonValueKind.Array)
                return [];
            return alerts.EnumerateArray()
                .Where(a => a.TryGetProperty("type", out var type)
                            && type.GetString() is { } t
                            && (t.Equals("danger", StringComparison.OrdinalIgnoreCase) || t.Equals("error", StringComparison.OrdinalIgnoreCase)))
                .Select(a => a.TryGetProperty("msg", out var msg) ? msg.GetString() : null)
                .OfType<string>()
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
