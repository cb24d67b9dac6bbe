/*
 * Outcome of one authentication step. Step tells where the flow stands, and each factory fills
 * only the fields that step uses. User and office data come only from Success, while Message is
 * set only by NeedTwoFactor and Fail.
 */
namespace QualaTec.Core.Auth;

public sealed class AuthResult
{
    public AuthStep Step { get; init; }

    public string? Message { get; init; }

    public int? UserId { get; init; }

    public string? DisplayName { get; init; }

    public string? OfficeUuid { get; init; }

    public string? OfficeCode { get; init; }

    public string? OfficeCity { get; init; }

    /// <summary>Уйти на страницу кода (тех. ошибка сервиса кода, не на логин).</summary>
    public bool LeaveCodePage { get; init; }

    public static AuthResult Success(
        int userId,
        string displayName,
        string? officeUuid = null,
        string? officeCode = null,
        string? officeCity = null)
        => new()
        {
            Step = AuthStep.Success,
            UserId = userId,
            DisplayName = displayName,
            OfficeUuid = officeUuid,
            OfficeCode = officeCode,
            OfficeCity = officeCity,
        };

    /// <summary>
    /// Without channel text this falls back to a generic prompt, so Message is never null for this
    /// step.
    /// </summary>
    public static AuthResult NeedTwoFactor(string? channel = null)
        => new() { Step = AuthStep.NeedTwoFactor, Message = channel ?? "Введите код из SMS, Telegram или приложения" };

    /// <summary>
    /// The caller chooses which step failed; leaveCodePage stays false unless it is passed
    /// explicitly.
    /// </summary>
    public static AuthResult Fail(AuthStep step, string message, bool leaveCodePage = false)
        => new() { Step = step, Message = message, LeaveCodePage = leaveCodePage };
}
