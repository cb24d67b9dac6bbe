namespace QualaTec.Core.Auth;

public sealed class OtpChallenge
{
    /// <summary>
    /// Never null; defaults to empty.
    /// </summary>
    public IReadOnlyList<string> Channels { get; init; } = Array.Empty<string>();

    public string Hint { get; init; } = string.Empty;

    /// <summary>Секунд до возврата кнопки «Отправить повторно» (как после отправки OTP-кода).</summary>
    public int RepeatAfterSeconds { get; init; }

    /// <summary>Подпись повтора ввода OTP из access_management.</summary>
    public string? RepeatCaption { get; init; }
}
