/*
 * Holds acceptance and delivery handling notes as two lists, empty by default, with flags telling
 * whether either or both have entries.
 */
namespace QualaTec.Core.Orders;

public sealed class OrderHandlingFeatures
{
    public IReadOnlyList<string> Acceptance { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Delivery { get; init; } = Array.Empty<string>();

    public bool HasAny => Acceptance.Count > 0 || Delivery.Count > 0;
    public bool HasAcceptance => Acceptance.Count > 0;
    public bool HasDelivery => Delivery.Count > 0;
}
