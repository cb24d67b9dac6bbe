using QualaTec.Core.Auth;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Лёгкое восстановление сессии без jwt_relay и полного DPoP bootstrap:
/// проверка profile → cached gateway_token → silent refresh gw/login:start.
/// </summary>
public interface ISessionRecoveryService
{
    /// <summary>
    /// pendingOperation is optional; null requests recovery with no operation to resume.
    /// </summary>
    void RequestRecovery(SessionPendingOperation? pendingOperation = null);

    /// <summary>
    /// Returns whether the session was restored.
    /// </summary>
    Task<bool> TryRecoverAsync();

    /// <summary>
    /// Завершить восстановление сессии после успешного ввода кода 2FA.
    /// </summary>
    Task<bool> TryCompleteRecoveryAfterTwoFactorAsync(AuthResult result);
}
