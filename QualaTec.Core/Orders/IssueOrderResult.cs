/*
 * Result of an issue attempt: a success flag with optional message and error text, fixed once the
 * result is built.
 */
namespace QualaTec.Core.Orders;

public sealed class IssueOrderResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string? ErrorMessage { get; init; }
}
