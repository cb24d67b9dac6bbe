namespace QualaTec.Core.Orders;

/// <summary>Плательщик по заказу.</summary>
public enum OrderPayerKind
{
    /// <summary>
    /// Sender is declared first, so an unset payer reads as Sender rather than unknown.
    /// </summary>
    Sender,
    Receiver,
    Contract
}
