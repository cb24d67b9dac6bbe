/*
 * Immutable record describing one checklist step produced by OutboundDeskCoaching.Build.
 */
namespace QualaTec.Core.Orders;

public sealed record OutboundDeskStep(
    string Id,
    string Title,
    string Hint,
    bool IsDone,
    bool IsActionable);
