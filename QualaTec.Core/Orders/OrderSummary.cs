/*
 * Describes an order as fetched for the desk: identity, status, masked parties, amount due,
 * places, storage and office locations, dates, handling features, expected issue method and
 * fitting kind. Values are init-only; the With methods return a full copy with one value or the
 * party fields replaced. Display and badge properties compute their text on each read from the
 * stored values through formatter and classifier helpers.
 */
namespace QualaTec.Core.Orders;

public sealed class OrderSummary
{
    public required string OrderNumber { get; init; }
    public string? Barcode { get; init; }
    public required string Status { get; init; }
    public string? RecipientMasked { get; init; }
    public string? RecipientPhone { get; init; }
    public string? SenderMasked { get; init; }
    public string? SenderPhone { get; init; }
    public decimal? AmountDue { get; init; }
    /// <summary>
    /// A summary built without a places count reports one place.
    /// </summary>
    public int PlacesCount { get; init; } = 1;
    public string? Shelf { get; init; }
    public string? Placement { get; init; }
    public string? SenderLocation { get; init; }

    public string? ReceiverLocation { get; init; }
    public string? OfficeCode { get; init; }
    public string? PriceTime { get; init; }
    public string? ScheduledDeliveryDate { get; init; }
    public string? Overdue { get; init; }
    public string? ResponsibleForDeliveryOffice { get; init; }

    /// <summary>
    /// When OfficeLocationDisplay.Format returns null the raw stored value is shown instead, so a
    /// value the formatter gives nothing for still appears as is; the three properties below use
    /// the same fallback.
    /// </summary>
    public string? PlacementDisplay =>
        OfficeLocationDisplay.Format(Placement) ?? Placement;

    public string? SenderLocationDisplay =>
        OfficeLocationDisplay.Format(SenderLocation) ?? SenderLocation;

    public string? ReceiverLocationDisplay =>
        OfficeLocationDisplay.Format(ReceiverLocation) ?? ReceiverLocation;

    public string? ResponsibleForDeliveryOfficeDisplay =>
        OfficeLocationDisplay.Format(ResponsibleForDeliveryOffice) ?? ResponsibleForDeliveryOffice;

    public OrderHandlingFeatures? HandlingFeatures { get; init; }

    public IssueMethod? ExpectedIssueMethod { get; init; }

    /// <summary>
    /// Badge text and tooltip are derived on each read from ExpectedIssueMethod, so a copy made
    /// with WithExpectedIssueMethod shows the new badge without further work.
    /// </summary>
    public string? IssueMethodBadge => IssueMethodClassifier.GetBadgeLabel(ExpectedIssueMethod);

    public string? IssueMethodBadgeToolTip => IssueMethodClassifier.GetBadgeToolTip(ExpectedIssueMethod);
    public FittingOrderKind? FittingKind { get; init; }
    public string? FittingBadge => FittingOrderBadges.GetLabel(FittingKind);
    public string? FittingBadgeToolTip => FittingOrderBadges.GetToolTip(FittingKind);
    public bool IsReady { get; init; }
    /// <summary>
    /// Set to the UTC time of construction unless given; the With copies pass it on, so a copy
    /// keeps the original fetch time rather than the time it was made.
    /// </summary>
    public DateTime FetchedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Each With method copies every property by hand; a property added to the class but left out
    /// of these initializers would fall back to its default in the copy, such as one place or a
    /// fresh FetchedAt.
    /// </summary>
    public OrderSummary WithAmountDue(decimal? amountDue) => new()
    {
        OrderNumber = OrderNumber,
        Barcode = Barcode,
        Status = Status,
        RecipientMasked = RecipientMasked,
        RecipientPhone = RecipientPhone,
        SenderMasked = SenderMasked,
        SenderPhone = SenderPhone,
        AmountDue = amountDue,
        PlacesCount = PlacesCount,
        Shelf = Shelf,
        Placement = Placement,
        SenderLocation = SenderLocation,
        ReceiverLocation = ReceiverLocation,
        OfficeCode = OfficeCode,
        PriceTime = PriceTime,
        ScheduledDeliveryDate = ScheduledDeliveryDate,
        Overdue = Overdue,
        ResponsibleForDeliveryOffice = ResponsibleForDeliveryOffice,
        HandlingFeatures = HandlingFeatures,
        ExpectedIssueMethod = ExpectedIssueMethod,
        FittingKind = FittingKind,
        IsReady = IsReady,
        FetchedAt = FetchedAt
    };

    /// <summary>
    /// Copy with only Status replaced; status checks such as OrderIssueRules.GetBlockReason then
    /// judge the copy by the new value.
    /// </summary>
    public OrderSummary WithStatus(string status) => new()
    {
        OrderNumber = OrderNumber,
        Barcode = Barcode,
        Status = status,
        RecipientMasked = RecipientMasked,
        RecipientPhone = RecipientPhone,
        SenderMasked = SenderMasked,
        SenderPhone = SenderPhone,
        AmountDue = AmountDue,
        PlacesCount = PlacesCount,
        Shelf = Shelf,
        Placement = Placement,
        SenderLocation = SenderLocation,
        ReceiverLocation = ReceiverLocation,
        OfficeCode = OfficeCode,
        PriceTime = PriceTime,
        ScheduledDeliveryDate = ScheduledDeliveryDate,
        Overdue = Overdue,
        ResponsibleForDeliveryOffice = ResponsibleForDeliveryOffice,
        HandlingFeatures = HandlingFeatures,
        ExpectedIssueMethod = ExpectedIssueMethod,
        FittingKind = FittingKind,
        IsReady = IsReady,
        FetchedAt = FetchedAt
    };

    /// <summary>
    /// Copy with FittingKind replaced; passing null clears it rather than keeping the old kind.
    /// </summary>
    public OrderSummary WithFittingKind(FittingOrderKind? kind) => new()
    {
        OrderNumber = OrderNumber,
        Barcode = Barcode,
        Status = Status,
        RecipientMasked = RecipientMasked,
        RecipientPhone = RecipientPhone,
        SenderMasked = SenderMasked,
        SenderPhone = SenderPhone,
        AmountDue = AmountDue,
        PlacesCount = PlacesCount,
        Shelf = Shelf,
        Placement = Placement,
        SenderLocation = SenderLocation,
        ReceiverLocation = ReceiverLocation,
        OfficeCode = OfficeCode,
        PriceTime = PriceTime,
        ScheduledDeliveryDate = ScheduledDeliveryDate,
        Overdue = Overdue,
        ResponsibleForDeliveryOffice = ResponsibleForDeliveryOffice,
        HandlingFeatures = HandlingFeatures,
        ExpectedIssueMethod = ExpectedIssueMethod,
        FittingKind = kind,
        IsReady = IsReady,
        FetchedAt = FetchedAt
    };

    /// <summary>
    /// Copy with ExpectedIssueMethod replaced; null is stored as given, which also changes both
    /// badge properties.
    /// </summary>
    public OrderSummary WithExpectedIssueMethod(IssueMethod? method) => new()
    {
        OrderNumber = OrderNumber,
        Barcode = Barcode,
        Status = Status,
        RecipientMasked = RecipientMasked,
        RecipientPhone = RecipientPhone,
        SenderMasked = SenderMasked,
        SenderPhone = SenderPhone,
        AmountDue = AmountDue,
        PlacesCount = PlacesCount,
        Shelf = Shelf,
        Placement = Placement,
        SenderLocation = SenderLocation,
        ReceiverLocation = ReceiverLocation,
        OfficeCode = OfficeCode,
        PriceTime = PriceTime,
        ScheduledDeliveryDate = ScheduledDeliveryDate,
        Overdue = Overdue,
        ResponsibleForDeliveryOffice = ResponsibleForDeliveryOffice,
        HandlingFeatures = HandlingFeatures,
        ExpectedIssueMethod = method,
        FittingKind = FittingKind,
        IsReady = IsReady,
        FetchedAt = FetchedAt
    };

    /// <summary>
    /// Unlike the other copies, a missing or placeholder argument keeps the current party value, so
    /// calling it with no arguments yields a copy with the same values; only usable arguments
    /// override.
    /// </summary>
    public OrderSummary WithParties(
        string? recipientMasked = null,
        string? recipientPhone = null,
        string? senderMasked = null,
        string? senderPhone = null) => new()
    {
        OrderNumber = OrderNumber,
        Barcode = Barcode,
        Status = Status,
        RecipientMasked = CoalesceParty(recipientMasked, RecipientMasked),
        RecipientPhone = CoalesceParty(recipientPhone, RecipientPhone),
        SenderMasked = CoalesceParty(senderMasked, SenderMasked),
        SenderPhone = CoalesceParty(senderPhone, SenderPhone),
        AmountDue = AmountDue,
        PlacesCount = PlacesCount,
        Shelf = Shelf,
        Placement = Placement,
        SenderLocation = SenderLocation,
        ReceiverLocation = ReceiverLocation,
        OfficeCode = OfficeCode,
        PriceTime = PriceTime,
        ScheduledDeliveryDate = ScheduledDeliveryDate,
        Overdue = Overdue,
        ResponsibleForDeliveryOffice = ResponsibleForDeliveryOffice,
        HandlingFeatures = HandlingFeatures,
        ExpectedIssueMethod = ExpectedIssueMethod,
        FittingKind = FittingKind,
        IsReady = IsReady,
        FetchedAt = FetchedAt
    };

    /// <summary>
    /// A preferred value wins only when it is non-blank and, once trimmed, is not a lone hyphen or
    /// em dash; it is then stored trimmed. Example: "  +7 900 " becomes "+7 900", while " — " or
    /// null keeps the existing value.
    /// </summary>
    private static string? CoalesceParty(string? preferred, string? existing) =>
        !string.IsNullOrWhiteSpace(preferred) && preferred.Trim() is not "—" and not "-"
            ? preferred.Trim()
            : existing;
}
