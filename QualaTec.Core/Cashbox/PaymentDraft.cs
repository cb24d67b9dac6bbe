namespace QualaTec.Core.Cashbox;

public sealed class PaymentDraftRequest
{
    public required string OrderNumber { get; init; }

    /// <summary>
    /// No range is enforced here; checks on Amount happen, if anywhere, in the service.
    /// </summary>
    public required decimal Amount { get; init; }

    public string? ConsigneeHint { get; init; }

    public PaymentDraftOperationKind OperationKind { get; init; }
}

public sealed class PaymentDraftResult
{
    public required bool Success { get; init; }

    public string? PaymentDraftId { get; init; }

    public string? Message { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Without a message, success states that payment was taken and the receipt printed, so pass a
    /// message when that is not what happened.
    /// </summary>
    public static PaymentDraftResult Ok(string paymentDraftId, string? message = null) =>
        new() { Success = true, PaymentDraftId = paymentDraftId, Message = message ?? "Оплата принята, чек распечатан" };

    /// <summary>
    /// Leaves PaymentDraftId null, so callers must check Success first.
    /// </summary>
    public static PaymentDraftResult Fail(string errorMessage) =>
        new() { Success = false, ErrorMessage = errorMessage };
}

/// <summary>Промежуточный статус шага оплаты с прогресс-бара (стадия ЕК + статус оператора).</summary>
public sealed class PaymentDraftProgress
{
    public required string Message { get; init; }

    /// <summary>Код стадии ЕК (<c>PDxx</c>) — для ярлыка в UI.</summary>
    public string? StageCode { get; init; }

    /// <summary>Код статуса оператора (<c>PTE_STATUS_*</c>) — для ярлыка в UI.</summary>
    public string? StatusCode { get; init; }
}
