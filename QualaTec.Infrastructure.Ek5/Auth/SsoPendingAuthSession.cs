/*
 * Carries an unfinished SSO sign-in between steps: the credentials, plus the parsed code page and
 * its URL, which SsoOtpMarkup.Remember fills in. OtpRequiredException can carry such a session to
 * the caller.
 */
namespace QualaTec.Infrastructure.Ek5.Auth;

/// <summary>Незавершённый вход SSO: учётные данные с PKCE-верификатором, страница ввода кода и её адрес.</summary>
public sealed class SsoPendingAuthSession
{
    public required AuthCredentials Credentials { get; init; }

    public SsoPageInfo? OtpPage { get; set; }

    public string? OtpPageUrl { get; set; }
}

public class Ek5GatewayException : Exception
{
    public Ek5GatewayException(string message) : base(message)
    {
    }
}

public sealed class SsoConfirmationEndedException : Ek5GatewayException
{
    public SsoConfirmationEndedException(string message) : base(message) { }
}

/// <summary>
/// Derives from Exception directly, so catch blocks for Ek5GatewayException do not catch it.
/// </summary>
public sealed class OtpRequiredException : Exception
{
    public SsoPendingAuthSession? Session { get; }

    public OtpRequiredException(string message, SsoPendingAuthSession? session = null)
        : base(message)
    {
        Session = session;
    }
}
