/*
 * Contract for the sign-in flow: login by password, a second factor with one-time codes, restoring
 * a stored session and logging out. Every step except starting the challenge reports through
 * AuthResult.
 */
using QualaTec.Core.Auth;

namespace QualaTec.Core.Abstractions;

public interface IAuthService
{
    Task<AuthResult> LoginAsync(string login, string password, CancellationToken cancellationToken = default);

    Task<AuthResult> SendOtpAsync(int userId, string login, string phoneNumber, CancellationToken ct = default);

    Task<AuthResult> VerifyOtpAsync(int userId, string phoneNumber, string code, CancellationToken ct = default);

    /// <summary>
    /// The nullable return means a caller must handle the case where no challenge is produced.
    /// </summary>
    Task<OtpChallenge?> BeginSecondFactorAsync(int userId, string login, CancellationToken ct = default);

    Task<AuthResult> AcceptEmailOtpCodeAsync(int userId, string code, CancellationToken ct = default);

    Task<AuthResult> SendEmailOtpCodeAsync(int userId, string phoneNumber, CancellationToken ct = default);

    /// <summary>
    /// Reports only whether a session came back, with no step or message.
    /// </summary>
    Task<bool> RestoreSessionAsync(CancellationToken cancellationToken = default);

    Task LogoutAsync(CancellationToken cancellationToken = default);
}
