namespace QualaTec.Core.Cashbox;

/// <summary>Способ оплаты на стойке.</summary>
public enum PaymentDraftChannel
{
    /// <summary>
    /// Values start at 1, so a default zero matches no channel.
    /// </summary>
    Cash = 1,
    CardPos = 2
}

/// <summary>Вид оплачиваемой суммы.</summary>
public enum PaymentDraftOperationKind
{
    TransportationFee,
    GoodsPayment
}

/// <summary>Статус опроса результата оплаты.</summary>
public enum PaymentDraftPollStatus
{
    Unknown,
    Processing,
    Ok,
    Error
}
