using QualaTec.Core.Cashbox;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Оплата заказа на стойке кассиром.
/// На КПК без CashDrawer/POS — DesktopPaymentDraftService (SDK + polling).
/// </summary>
public partial interface IPaymentDraftService
{
    /// <summary>Наличные: prepare → SellDevice → CheckCash → processTransactionResult.</summary>
    Task<PaymentDraftResult> PayCashAsync(
        PaymentDraftRequest request,
        System.IProgress<PaymentDraftProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>Терминал: prepare → SellDevice(POS) → операция на устройстве → результат по слипу.</summary>
    Task<PaymentDraftResult> PayCardPosAsync(
        PaymentDraftRequest request,
        System.IProgress<PaymentDraftProgress>? progress = null,
        CancellationToken ct = default);
}
