/*
 * Maps the chosen payer kind onto the payer fields used when creating an order. Only the sender
 * kind is supported; for any other kind TryResolveForCreate returns false with the text from
 * GetUnsupportedHint as its error.
 */
namespace QualaTec.Core.Orders;

public static class OrderPayerRules
{
    public static bool IsSupported(OrderPayerKind kind) => kind == OrderPayerKind.Sender;

    /// <summary>
    /// Sender has no arm here, so asking for its hint returns the generic message.
    /// </summary>
    public static string GetUnsupportedHint(OrderPayerKind kind) => kind switch
    {
        OrderPayerKind.Receiver =>
            "Оплата получателем пока не подключена — оформите в ЭК5 или оставьте плательщиком отправителя.",
        OrderPayerKind.Contract =>
            "Оплата по договору пока не подключена — оформите в ЭК5 или оставьте плательщиком отправителя.",
        _ => "Этот тип плательщика пока не поддерживается."
    };

    public static bool TryResolveForCreate(
        OrderPayerKind kind,
        string? senderContragentId,
        string? receiverContragentId,
        string? contractId,
        out string payerType,
        out string? payerContragentId,
        out string? payerContractId,
        out string? error)
    {
        _ = receiverContragentId;
        _ = contractId;

        // Every out value is assigned up front so each return path leaves them set; on failure
        // payerType is still "SENDER" and both ids are null.
        payerType = "SENDER";
        payerContragentId = null;
        payerContractId = null;
        error = null;

        switch (kind)
        {
            case OrderPayerKind.Sender:
                // A null, empty or whitespace id fails here; otherwise it is trimmed, so " 42 "
                // becomes "42".
                if (string.IsNullOrWhiteSpace(senderContragentId))
                {
                    error = "Плательщик = отправитель: найдите отправителя по телефону и выберите из списка.";
                    return false;
                }

                payerType = "SENDER";
                payerContragentId = senderContragentId.Trim();
                return true;

            case OrderPayerKind.Receiver:
                error = GetUnsupportedHint(kind);
                return false;

            case OrderPayerKind.Contract:
                error = GetUnsupportedHint(kind);
                return false;

            default:
                error = GetUnsupportedHint(kind);
                return false;
        }
    }
}
