/*
 * Recognises SSO blocking by substring matching on an error message and defines a five-minute
 * login cooldown.
 */
namespace QualaTec.Core.Auth;

/// <summary>
/// WAF SSO (403 Forbidden / 429 Too Many Requests) — не повторять вслепую (усугубляет блокировку),
/// выводить отдельную подсказку.
/// </summary>
public static class SsoBan
{
    public static readonly TimeSpan LoginCooldown = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A null or blank message never matches. Numeric codes and the Russian phrase match
    /// case-sensitively, while the English words ignore case. Any occurrence counts, so "HTTP 504"
    /// or a text containing "14030" also matches.
    /// </summary>
    public static bool LooksLike(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("403", StringComparison.Ordinal)
            || message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase)
            || message.Contains("WAF", StringComparison.OrdinalIgnoreCase)
            || message.Contains("429", StringComparison.Ordinal)
            || message.Contains("Too Many", StringComparison.OrdinalIgnoreCase)
            || message.Contains("504", StringComparison.Ordinal)
            || message.Contains("Превышено допустимое количество запросов", StringComparison.Ordinal);
    }
}
