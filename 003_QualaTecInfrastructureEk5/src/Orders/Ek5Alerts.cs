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

    /// <summary>Национальные цифры телефона: без +7/8 и без оформления.</summary>
    public static string NationalDigits(string? phone)
    {
        var digits = new string((phone ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 11 && digits[0] is '7' or '8' ? digits[1..] : digits;
    }
}
