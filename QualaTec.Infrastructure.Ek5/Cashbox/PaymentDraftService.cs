/*
 * Takes payment for an order in two gateway calls: PrepareAsync posts payment-draft/prepare to get
 * a draft id, then PayAsync posts payment-draft/{id}/sell with the device name, CASH or POS. Both
 * calls go through PostAsync, which turns an empty reply into HttpRequestException, so empty
 * replies and missing ids reach the same catch as network errors and come back as a failed
 * PaymentDraftResult. When a progress sink is given, progress is reported before prepare, after
 * prepare and after sell. CreateDraftAsync stops after the first call, and CreateAndPrintAsync
 * takes the card path.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Cashbox;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Cashbox;

/// <summary>
/// Оплата заказа на стойке: <c>payment-draft/prepare</c> (PAYMENTDRAFT/CREATE: смена, заказ, сумма) →
/// <c>payment-draft/{id}/sell</c> (SellDevice: ККТ — наличные, POS-терминал — карта; результат с чеком).
/// Закрытая смена и отказ приходят в <see cref="PaymentDraftResult"/>; истёкшая сессия —
/// <see cref="UnauthorizedAccessException"/>, отмена — <see cref="OperationCanceledException"/>.
/// </summary>
public sealed class PaymentDraftService(IEk5GatewayClient gateway) : IPaymentDraftService
{
    /// <summary>
    /// Only this exact sell status counts as paid; any other value, including null, fails the
    /// payment with the status shown in the message.
    /// </summary>
    private const string PaidStatus = "PTE_STATUS_OK";

    public Task<PaymentDraftResult> PayCashAsync(
        PaymentDraftRequest request,
        IProgress<PaymentDraftProgress>? progress = null,
        CancellationToken ct = default) =>
        PayAsync(request, "CASH", progress, ct);

    public Task<PaymentDraftResult> PayCardPosAsync(
        PaymentDraftRequest request,
        IProgress<PaymentDraftProgress>? progress = null,
        CancellationToken ct = default) =>
        PayAsync(request, "POS", progress, ct);

    /// <summary>Только черновик (PAYMENTDRAFT/CREATE), без продажи на устройстве.</summary>
    public async Task<PaymentDraftResult> CreateDraftAsync(PaymentDraftRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // No progress sink is passed, so only the gateway call runs and nothing is reported.
            var draft = await PrepareAsync(request, null, cancellationToken);
            return PaymentDraftResult.Ok(draft.PaymentDraftId!, "Черновик оплаты создан");
        }
        catch (HttpRequestException ex)
        {
            return PaymentDraftResult.Fail(CashDeskReplies.ErrorText(ex, "Не удалось создать черновик оплаты"));
        }
    }

    /// <summary>Черновик и продажа на терминале (CHECK/Sale) с печатью чека — как <see cref="PayCardPosAsync"/>.</summary>
    public Task<PaymentDraftResult> CreateAndPrintAsync(
        PaymentDraftRequest request,
        IProgress<PaymentDraftProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        PayCardPosAsync(request, progress, cancellationToken);

    /// <summary>
    /// Shared by the cash and card paths; device is sent as given in the sell body and also picks
    /// the texts: only "POS" gets the terminal wording, any other value gets the cash-desk wording.
    /// </summary>
    private async Task<PaymentDraftResult> PayAsync(
        PaymentDraftRequest request,
        string device,
        IProgress<PaymentDraftProgress>? progress,
        CancellationToken ct)
    {
        try
        {
            var draft = await PrepareAsync(request, progress, ct);
            progress?.Report(new PaymentDraftProgress
            {
                Message = device == "POS" ? PaymentWizard.DefaultTerminalProcessingMessage : PaymentWizard.DefaultProcessingMessage,
                StageCode = draft.Stage,
                StatusCode = draft.Status,
            });

            // The draft id is escaped into the path; PrepareAsync has already thrown on a null or
            // empty id, which is what backs the ! here.
            var sale = await PostAsync<SellBody>($"payment-draft/{Uri.EscapeDataString(draft.PaymentDraftId!)}/sell", new SellBody(device), ct);
            progress?.Report(new PaymentDraftProgress
            {
                Message = sale.Status == PaidStatus ? "Оплата принята" : "Оплата не прошла",
                StageCode = sale.Stage,
                StatusCode = sale.Status,
            });
            // The id from the sell reply wins when present; otherwise the id from prepare is
            // returned.
            return sale.Status == PaidStatus
                ? PaymentDraftResult.Ok(sale.PaymentDraftId ?? draft.PaymentDraftId!)
                : PaymentDraftResult.Fail($"Оплата не прошла ({sale.Status}). Проверьте экран терминала и ККТ.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The HTTP timeout, not the caller: the device did not answer in time.
            return PaymentDraftResult.Fail(device == "POS"
                ? PaymentWizard.TerminalTimeoutMessage
                : "Касса не ответила вовремя. Проверьте ККТ, затем статус оплаты.");
        }
        catch (HttpRequestException ex)
        {
            // Network errors, an empty reply and a missing draft id all arrive here, and each is
            // passed with the fallback text to CashDeskReplies.ErrorText.
            return PaymentDraftResult.Fail(CashDeskReplies.ErrorText(ex, "Не удалось принять оплату"));
        }
    }

    private async Task<DraftReply> PrepareAsync(PaymentDraftRequest request, IProgress<PaymentDraftProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new PaymentDraftProgress { Message = "Готовим платёж в ЭК5…" });
        // The order number is trimmed before sending, and OperationKind is sent as its enum name
        // through ToString.
        var body = new PrepareBody(request.OrderNumber.Trim(), request.Amount, request.OperationKind.ToString(), request.ConsigneeHint);
        var draft = await PostAsync("payment-draft/prepare", body, ct);
        // A reply without an id is raised as HttpRequestException, so both public paths report it
        // through their existing handlers.
        return string.IsNullOrEmpty(draft.PaymentDraftId)
            ? throw new HttpRequestException("ЭК5 не вернул id черновика оплаты.")
            : draft;
    }

    /// <summary>
    /// An empty body deserializes to null and becomes HttpRequestException naming the path, so
    /// callers never receive a null DraftReply.
    /// </summary>
    private async Task<DraftReply> PostAsync<TBody>(string path, TBody body, CancellationToken ct) =>
        await gateway.PostAsync<TBody, DraftReply>(path, body, ct)
        ?? throw new HttpRequestException($"Пустой ответ ЭК5 ({path}).");

    private sealed record PrepareBody(string OrderNumber, decimal Amount, string OperationKind, string? ConsigneeHint);

    private sealed record SellBody(string Device);

    /// <summary>
    /// Used for both the prepare and the sell reply; Stage and Status are forwarded to progress,
    /// and after sell Status alone decides paid or failed.
    /// </summary>
    private sealed record DraftReply(string? PaymentDraftId, string? Stage, string? Status);
}
