namespace QualaTec.Core.Orders;

/// <summary>
/// Unknown is also the default value; Unavailable, unlike it, is a definite answer.
/// </summary>
public enum PaymentInfoStatus
{
    /// <summary>Не удалось получить ответ moneyToReceive.</summary>
    Unknown,

    /// <summary>GW doPayment/orderState="paid".</summary>
    Paid,

    /// <summary>resultPayment="PAYMENT_ALLOWED".</summary>
    PaymentRequired,

    /// <summary>PAYMENT_DISABLED, PICKED_UP/DAMAGED/LOST, orderPayments[] и прочее.</summary>
    Unavailable
}

public enum PaymentWizardPhase
{
    /// <summary>
    /// Starts at 1, so a default zero phase matches no member.
    /// </summary>
    SelectMethod = 1,
    CashAmount,
    Processing,
    Success,
    Failed,
    /// <summary>Терминал: после SDEK SellDevice (POS) — подтверждение на устройстве.</summary>
    TerminalConfirm
}

public enum PaymentMethodChoice
{
    /// <summary>
    /// None is the default value, meaning no method has been selected.
    /// </summary>
    None,
    Cash,
    /// <summary>Банковская карта (POS-терминал).</summary>
    Terminal,
    /// <summary>СБП QR. Роутинг в терминал после desktop-bridge (request_terminal_payment).</summary>
    Qr
}
