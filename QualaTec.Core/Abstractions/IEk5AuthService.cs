using QualaTec.Core.Auth;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Вход в SDEK EK5 через backend gateway (RSA → /backend-gw/login → opt/chanel2 при необходимости).
/// </summary>
public interface IEk5AuthService
{
    /// <summary>
    /// NeedTwoFactor means a second step is required; the challenge is then held in PendingOtp.
    /// </summary>
    Task<AuthResult> LoginAsync(string email, string password, bool rememberPassword,
        CancellationToken ct = default);

    /// <summary>
    /// Submits the code for the challenge left in PendingOtp by LoginAsync; a wrong code yields
    /// InvalidOtp.
    /// </summary>
    Task<AuthResult> SubmitTwoFactorAsync(string code, CancellationToken ct = default);

    /// <summary>Повторно отправить код с того же OTP-канала (без /opt/chanel2).</summary>
    Task<AuthResult> ResendTwoFactorCodeAsync(CancellationToken ct = default);

    /// <summary>Выбор альтернативного канала OTP (index 1 = Telegram, далее по списку bot-tg).</summary>
    Task<AuthResult> SendOtpChannelAsync(int channelIndex, CancellationToken ct = default);

    /// <summary>
    /// Non-null while a two-factor challenge awaits a code; null when none is pending.
    /// </summary>
    OtpChallenge? PendingOtp { get; }

    /// <summary>
    /// A null result means no gateway JWT could be obtained for the request.
    /// </summary>
    Task<string?> GetGatewayJwtAsync(CancellationToken ct = default);

    /// <summary>Сбросить DPoP/gateway-токены, сохранив 5G-идентификатор устройства.</summary>
    Task InvalidateSessionAsync(CancellationToken ct = default);

    /// <summary>Инвалидировать текущий gateway Bearer, сохранив DPoP-ключи.</summary>
    Task InvalidateGatewayTokenAsync(CancellationToken ct = default);

    /// <summary>Повторная gateway-аутентификация при устаревшем или отклонённом gateway Bearer.</summary>
    Task<AuthResult> TryRefreshGatewaySessionAsync(
        string? login = null,
        string? password = null,
        CancellationToken ct = default);

    /// <summary>Восстановить сессию без UI: кэш → silent refresh.</summary>
    Task<bool> TryRestoreSessionAsync(CancellationToken ct = default);

    /// <summary>Профиль сотрудника из apps.torrirel.ru (backend-gw или прокси gw-login).</summary>
    Task<UserProfile?> GetCurrentUserProfileAsync(CancellationToken ct = default);

    /// <summary>Принудительно обновить профиль (SettingsPage) и записать last_user_*.</summary>
    Task<UserProfile?> RefreshUserProfileAsync(CancellationToken ct = default);

    /// <summary>ID сотрудника (SDEK_USER_ID) для x-user-id в X-API офиса.</summary>
    int? CurrentUserId { get; }
}
