/*
 * Probes, opens and closes the office cashier shift through backend-gw. Each reply is read into
 * the same probe shape, so opening and closing also return the resulting shift state. An
 * HttpRequestException becomes an error result whose text is the first alert in the gateway's
 * reply body, if there is one. Other exceptions are not caught here.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Cashbox;

namespace QualaTec.Infrastructure.Ek5.Cashbox;

/// <summary>
/// Кассовая смена офиса через backend-gw: <c>public/kkt/probe</c>, <c>public/kkt/open</c>,
/// <c>public/kkt/close</c>. Отказы и сбои связи приходят в результате; истёкшая сессия —
/// <see cref="UnauthorizedAccessException"/>.
/// </summary>
public sealed class CashierShiftService(IEk5GatewayClient gateway) : ICashierShiftService
{
    private const string ProbePath = "public/kkt/probe";

    public async Task<CashierShiftProbeResult> ProbeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return ToProbe(await gateway.GetRawAsync(ProbePath, cancellationToken), ProbePath);
        }
        catch (HttpRequestException ex)
        {
            // An empty reply also ends up here, because Read throws HttpRequestException for it.
            return CashierShiftProbeResult.Error(CashDeskReplies.ErrorText(ex, "Не удалось проверить кассовую смену"));
        }
    }

    /// <summary>UUID кассы приходит с каждой проверкой смены.</summary>
    public Task<CashierShiftProbeResult> RefreshCashRegisterAsync(CancellationToken cancellationToken = default) =>
        ProbeAsync(cancellationToken);

    /// <summary>
    /// The overloads without progress delegate with a null reporter.
    /// </summary>
    public Task<CashierShiftOperationResult> OpenShiftAsync(CancellationToken cancellationToken = default) =>
        OpenAsync(null, cancellationToken);

    public Task<CashierShiftOperationResult> CloseShiftAsync(CancellationToken cancellationToken = default) =>
        CloseAsync(null, cancellationToken);

    public Task<CashierShiftOperationResult> OpenAsync(IProgress<string>? progress = null, CancellationToken ct = default) =>
        RunAsync("public/kkt/open", "Открываем смену на кассе…", "Смена открыта", "Не удалось открыть смену", progress, ct);

    public Task<CashierShiftOperationResult> CloseAsync(IProgress<string>? progress = null, CancellationToken ct = default) =>
        RunAsync("public/kkt/close", "Закрываем смену на кассе…", "Смена закрыта", "Не удалось закрыть смену", progress, ct);

    private async Task<CashierShiftOperationResult> RunAsync(
        string path,
        string runningText,
        string doneText,
        string failText,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // Progress receives the running text first, then either the done text or the failure
        // message.
        progress?.Report(runningText);
        try
        {
            // Posts an empty JSON object and expects a probe-shaped reply; an empty reply counts
            // as a failure.
            var probe = ToProbe(await gateway.PostRawAsync(path, "{}", ct), path);
            progress?.Report(doneText);
            return CashierShiftOperationResult.Ok(doneText, probe);
        }
        catch (HttpRequestException ex)
        {
            var message = CashDeskReplies.ErrorText(ex, failText);
            progress?.Report(message);
            return CashierShiftOperationResult.Fail(message);
        }
    }

    /// <summary>Без <c>shift</c> в ответе смена закрыта.</summary>
    private static CashierShiftProbeResult ToProbe(string? json, string path)
    {
        var reply = CashDeskReplies.Read<ProbeReply>(json, path);
        // A present shift means open, with its id and opening text. An absent shift means closed,
        // and only the register value is kept.
        return reply.Shift is { } shift
            ? CashierShiftProbeResult.Open(reply.CashRegisterName, shift.Opening, reply.CashRegister, shift.Id, reply.CashRegisterId)
            : CashierShiftProbeResult.Closed(reply.CashRegister);
    }

    private sealed record ProbeReply(string? CashRegister, string? CashRegisterId, string? CashRegisterName, ShiftReply? Shift);

    private sealed record ShiftReply(long Id, string? Opening);
}
