/*
 * Profile of the signed-in user. Only the display name is required; email and office fields may be
 * absent.
 */
namespace QualaTec.Core.Auth;

public sealed class UserProfile
{
    public required string DisplayName { get; init; }

    public string? Email { get; init; }

    public string? OfficeUuid { get; init; }

    public string? OfficeCode { get; init; }

    public string? OfficeCity { get; init; }
}
