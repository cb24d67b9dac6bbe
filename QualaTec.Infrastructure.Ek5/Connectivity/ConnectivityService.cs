/*
 * Tracks whether the internet and the EK5 gateway answer, for a status bar. Start launches a
 * background loop that runs RefreshAsync, waits the interval and repeats until Stop cancels its
 * token; RefreshAsync can also be called directly. Each refresh first marks both targets Checking,
 * then probes both URLs at once and stores the pair, raising StateChanged only when either value
 * changes. Both probes share one HttpClient, which Dispose releases after Stop.
 */
using Microsoft.Extensions.Options;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Connectivity;
using QualaTec.Core.Options;

namespace QualaTec.Infrastructure.Ek5.Connectivity;

/// <summary>
/// Связь для строки состояния: интернет — запрос к <see cref="Ek5Options.InternetCheckUrl"/>, ЭК5 — к
/// <see cref="Ek5Options.GatewayUrl"/>. Любой HTTP-ответ — Online, нет ответа за 10 с — Offline.
/// Фоновый цикл повторяет проверку каждые 30 секунд.
/// </summary>
public sealed class ConnectivityService(IOptions<Ek5Options> options) : IConnectivityService, IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private CancellationTokenSource? _loop;

    public ConnectivityLevel InternetStatus { get; private set; }

    public ConnectivityLevel Ek5Status { get; private set; }

    public string InternetLabel => Label("Интернет", InternetStatus);

    public string Ek5Label => Label("ЭК5", Ek5Status);

    public event EventHandler? StateChanged;

    public void Start()
    {
        // A second Start while a loop is running is ignored, so only one loop polls at a time.
        if (_loop is not null)
            return;
        _loop = new CancellationTokenSource();
        // The loop task is not awaited; it ends when Stop cancels the token, and the loop handles
        // that as OperationCanceledException.
        _ = RunAsync(_loop.Token);
    }

    public void Stop()
    {
        // The token is cancelled before disposal so that a loop waiting in Task.Delay wakes and
        // exits; clearing the field lets a later Start begin a new loop.
        _loop?.Cancel();
        _loop?.Dispose();
        _loop = null;
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        SetStatus(ConnectivityLevel.Checking, ConnectivityLevel.Checking);
        // Both checks start before either is awaited, so they run in parallel and a refresh takes
        // about one 10-second timeout at most, not two.
        var internet = CheckAsync(options.Value.InternetCheckUrl, ct);
        var ek5 = CheckAsync(options.Value.GatewayUrl, ct);
        SetStatus(await internet, await ek5);
    }

    public void Dispose()
    {
        Stop();
        _http.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await RefreshAsync(ct);
                await Task.Delay(Interval, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Stop() ends the loop.
        }
    }

    private async Task<ConnectivityLevel> CheckAsync(string url, CancellationToken ct)
    {
        try
        {
            // With ResponseHeadersRead, any status code, even an error, means the host answered;
            // the body is never read.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            return ConnectivityLevel.Online;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // Only a failed request or the client timeout (a cancellation not caused by ct) gives
            // Offline; a cancellation through ct propagates to the caller.
            return ConnectivityLevel.Offline;
        }
    }

    private void SetStatus(ConnectivityLevel internet, ConnectivityLevel ek5)
    {
        // Equal values do not raise the event, but because each refresh passes through Checking, a
        // steady Online state still raises StateChanged twice per cycle, once for Checking and
        // once for Online.
        if (internet == InternetStatus && ek5 == Ek5Status)
            return;
        InternetStatus = internet;
        Ek5Status = ek5;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any other level, such as one no check has set yet, reads as not checked.
    /// </summary>
    private static string Label(string target, ConnectivityLevel level) => level switch
    {
        ConnectivityLevel.Checking => $"{target}: проверка…",
        ConnectivityLevel.Online => $"{target}: есть связь",
        ConnectivityLevel.Offline => $"{target}: нет связи",
        _ => $"{target}: не проверено",
    };
}
