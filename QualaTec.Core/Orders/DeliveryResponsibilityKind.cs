namespace QualaTec.Core.Orders;

/// <summary>Чей офис отвечает за доставку заказа.</summary>
public enum DeliveryResponsibilityKind
{
    /// <summary>
    /// Unknown is the default until the responsible office is determined.
    /// </summary>
    Unknown,
    OurOffice,
    OtherOffice
}
