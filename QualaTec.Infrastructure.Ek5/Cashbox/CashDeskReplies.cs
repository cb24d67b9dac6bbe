using System.Text.Json;
using QualaTec.Infrastructure.Ek5.Orders;

namespace QualaTec.Infrastructure.Ek5.Cashbox;

/// <summary>Чтение ответов кассовых вызовов backend-gw и текст отказа для результата.</summary>
internal static class CashDeskReplies
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Пустой ответ — ошибка шлюза, а не «нет данных».</summary>
    public static T Read<T>(string? json, string path) =>
        (string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, JsonOptions))
        ?? throw new HttpRequestException($"Пустой ответ ЭК5 ({path}).");

    /// <summary>Первое danger/error-сообщение ответа, иначе <paramref name="fallback"/>.</summary>
    public static string ErrorText(HttpRequestException ex, string fallback) =>
        ex is GatewayClientException { ResponseBody: { } body }
            ? TorrirelCodeResponseParser.TryGetAlertMessage(body) ?? fallback
            : fallback;
}
