/*
 * Mutable holder for a username, password, one-time code and optional code verifier.
 */
namespace QualaTec.Infrastructure.Ek5.Auth;

public sealed class AuthCredentials
{
    public string Username { get; set; } = default!;
    public string Password { get; set; } = default!;
    public string OtpCode { get; set; } = default!;
    public string? CodeVerifier { get; set; }
}
