using QualaTec.Core.Cashbox;

namespace QualaTec.Core.Abstractions;

public partial interface IPaymentDraftService
{
    Task<PaymentDraftResult> CreateDraftAsync(PaymentDraftRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// ECOTRUST: положить заказ в сессию ЕК → PAYMENTDRAFT/CREATE → CHECK/Sale (терминал COD) → печать чека.
    /// </summary>
    Task<PaymentDraftResult> CreateAndPrintAsync(
        PaymentDraftRequest request,
        IProgress<PaymentDraftProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
