/*
 * Display text for an issue-method card: a required title, plus a passport notice that
 * GetPresentation sets only for Passport.
 */
namespace QualaTec.Core.Orders;

public sealed class IssueMethodPresentation
{
    public required string CardTitle { get; init; }
    public string? PassportNotice { get; init; }
}
