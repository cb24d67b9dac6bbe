/*
 * Restores an expired gateway session without sending the password again. A request is throttled
 * and run at most once at a time, and it tries a silent refresh through SSO cookies. On success
 * the user is put back into the app, the page they came from is restored, and the operation
 * captured with the request is replayed. A two-factor step routes to the code page and is finished
 * later through TryCompleteRecoveryAfterTwoFactorAsync, using the same pending context. A failure
 * arms a ten-minute cooldown and shows the session-expired overlay, and all UI work goes through
 * the WPF dispatcher.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Navigation;
using QualaTec.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace QualaTec.App.Services;

public sealed class SessionRecoveryService : ISessionRecoveryService
{
    /// <summary>
    /// A new attempt is refused within two minutes of the last one's start, and after a failure
    /// every request is refused for ten minutes.
    /// </summary>
    private static readonly TimeSpan MinIntervalBetweenAttempts = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan FailureCooldown = TimeSpan.FromMinutes(10);
    private readonly IEk5AuthService _auth;
    private readonly INavigationService _navigation;
    private readonly IServiceProvider _services;
    /// <summary>
    /// The semaphore serializes the body of RunRecoveryAsync, while the _recoveryInProgress flag
    /// makes concurrent requests return at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _recoveryGate = new(1, 1);
    private int _recoveryInProgress;
    /// <summary>
    /// Operation and page to resume after recovery. It survives throttled requests and the
    /// two-factor step, and it is cleared on success or on a failed attempt.
    /// </summary>
    private SessionRecoveryContext? _pendingContext;
    private DateTimeOffset _lastAttemptUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _cooldownUntilUtc = DateTimeOffset.MinValue;

    public SessionRecoveryService(
        IEk5AuthService auth,
        INavigationService navigation,
        IServiceProvider services)
    {
        _auth = auth;
        _navigation = navigation;
        _services = services;
    }

    /// <summary>
    /// Fire-and-forget: the method returns before recovery finishes. The pending operation is
    /// recorded even when the attempt is then skipped, so a later success can still replay it.
    /// </summary>
    public void RequestRecovery(SessionPendingOperation? pendingOperation = null)
    {
        if (pendingOperation is not null)
        {
            _pendingContext = new SessionRecoveryContext(
                pendingOperation,
                _navigation.CurrentPage);
        }

        // During the cooldown no SSO call is made; the overlay is shown and the pending context is
        // kept.
        if (DateTimeOffset.UtcNow < _cooldownUntilUtc)
        {
            AppLog.Info("Session recovery skipped: SSO cooldown active (anti-ban)");
            _ = ShowSessionExpiredAsync(clearPending: false);
            return;
        }

        // Example: after an attempt started at 10:00:00, a request at 10:01:30 stops here, and the
        // overlay appears only if no JWT is held.
        if (DateTimeOffset.UtcNow - _lastAttemptUtc < MinIntervalBetweenAttempts)
        {
            AppLog.Info("Session recovery skipped: too soon since last attempt");
            _ = NotifyUnauthenticatedIfNeededAsync();
            return;
        }

        // Only the caller that changes the flag from 0 to 1 starts a run, and the continuation
        // resets it on any outcome, including a fault.
        if (Interlocked.CompareExchange(ref _recoveryInProgress, 1, 0) != 0)
            return;

        _ = RunRecoveryAsync().ContinueWith(
            _ => Interlocked.Exchange(ref _recoveryInProgress, 0),
            TaskScheduler.Default);
    }

    /// <summary>
    /// Awaitable variant. Unlike RequestRecovery, a too-soon call returns false without touching
    /// the UI. It returns true only for an immediate success, not for a pending two-factor step.
    /// </summary>
    public async Task<bool> TryRecoverAsync()
    {
        if (DateTimeOffset.UtcNow < _cooldownUntilUtc)
        {
            AppLog.Info("Session recovery TryRecover skipped: SSO cooldown active");
            await ShowSessionExpiredAsync(clearPending: false);
            return false;
        }

        if (DateTimeOffset.UtcNow - _lastAttemptUtc < MinIntervalBetweenAttempts)
        {
            AppLog.Info("Session recovery TryRecover skipped: too soon");
            return false;
        }

        if (Interlocked.CompareExchange(ref _recoveryInProgress, 1, 0) != 0)
            return false;

        try
        {
            return await RunRecoveryAsync();
        }
        finally
        {
            Interlocked.Exchange(ref _recoveryInProgress, 0);
        }
    }

    /// <summary>
    /// Finishes only a recovery that stopped at two-factor and still holds a pending context. The
    /// context is taken and cleared first, so the replay happens at most once.
    /// </summary>
    public async Task<bool> TryCompleteRecoveryAfterTwoFactorAsync(AuthResult result)
    {
        if (_pendingContext is null || result.Step != AuthStep.Success)
            return false;

        var context = _pendingContext;
        _pendingContext = null;
        ClearCooldown();

        // Mirrors the success branch of HandleRecoveryResultAsync; false means the dispatcher is
        // gone, and the context is already discarded by then.
        if (!await TryInvokeOnUiAsync(() =>
            {
                var shellVm = _services.GetRequiredService<ShellViewModel>();
                _navigation.ShowSessionExpiredOverlay(false);
                shellVm.SetUser(
                    result.DisplayName ?? "Пользователь",
                    result.OfficeUuid,
                    result.OfficeCode,
                    result.OfficeCity);
                RestoreReturnPage(context);
                EnsureEnteredApp();
                if (context.Operation is SessionPendingOperation.WarehouseSync)
                    shellVm.RequestWarehouseCacheOnlyAfterRecovery();
                shellVm.RefreshCurrentView();
            }))
        {
            return false;
        }

        var shellVm = _services.GetRequiredService<ShellViewModel>();
        // Runs outside the dispatcher call, after the view is restored and before the pending
        // operation is replayed.
        await shellVm.RefreshFittingOrdersAsync();
        await TryInvokeOnUiAsync(async () => await ReplayPendingOperationAsync(shellVm, context));
        return true;
    }

    private async Task<bool> RunRecoveryAsync()
    {
        try
        {
            // The attempt time is recorded after the semaphore is acquired, so a run that had to
            // wait counts from its real start.
            await _recoveryGate.WaitAsync();
            _lastAttemptUtc = DateTimeOffset.UtcNow;

            AppLog.Info("Session recovery: silent gateway refresh via SSO cookies");
            var silent = await _auth.TryRefreshGatewaySessionAsync();
            var outcome = await HandleRecoveryResultAsync(silent, null);
            if (outcome == RecoveryOutcome.Succeeded)
            {
                ClearCooldown();
                return true;
            }

            // Waiting for a code is not a failure: the cooldown is cleared and completion is left
            // to TryCompleteRecoveryAfterTwoFactorAsync.
            if (outcome == RecoveryOutcome.AwaitingTwoFactor)
            {
                ClearCooldown();
                return false;
            }

            // A ban- or WAF-like message also arms SsoCooldownStore on top of the local cooldown.
            // On every failure path the password is not resent and the pending operation is
            // dropped.
            if (LooksLikeSsoBanOrWaf(silent))
            {
                AppLog.Warning("Session recovery: SSO WAF/403 — skip further SSO, enter cooldown");
                SsoCooldownStore.Arm();
                EnterFailureCooldown();
                await ShowSessionExpiredAsync();
                return false;
            }

            AppLog.Info("Session recovery: SSO cookies did not renew the token. Password is not sent again.");
            EnterFailureCooldown();
            await ShowSessionExpiredAsync();
            return false;
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "Session recovery");
            EnterFailureCooldown();
            await ShowSessionExpiredAsync();
            return false;
        }
        finally
        {
            _recoveryGate.Release();
        }
    }

    /// <summary>
    /// login is only a display-name fallback; RunRecoveryAsync passes null, so the name comes from
    /// the result or the default. A dispatcher that has shut down turns success into Failed.
    /// </summary>
    private async Task<RecoveryOutcome> HandleRecoveryResultAsync(AuthResult result, string? login)
    {
        if (result.Step == AuthStep.Success)
        {
            AppLog.Info("Session recovery: success");
            var context = _pendingContext;
            _pendingContext = null;

            if (!await TryInvokeOnUiAsync(() =>
                {
                    var shellVm = _services.GetRequiredService<ShellViewModel>();
                    _navigation.ShowSessionExpiredOverlay(false);
                    shellVm.SetUser(
                        result.DisplayName ?? login ?? "Пользователь",
                        result.OfficeUuid,
                        result.OfficeCode,
                        result.OfficeCity);
                    RestoreReturnPage(context);
                    EnsureEnteredApp();
                    // Warehouse sync is not replayed against the server; the view is told to load
                    // from cache only.
                    if (context?.Operation is SessionPendingOperation.WarehouseSync)
                        shellVm.RequestWarehouseCacheOnlyAfterRecovery();
                    shellVm.RefreshCurrentView();
                }))
            {
                return RecoveryOutcome.Failed;
            }

            var shell = _services.GetRequiredService<ShellViewModel>();
            await shell.RefreshFittingOrdersAsync();
            await TryInvokeOnUiAsync(async () => await ReplayPendingOperationAsync(shell, context));
            return RecoveryOutcome.Succeeded;
        }

        if (result.Step == AuthStep.NeedTwoFactor)
        {
            AppLog.Info("Session recovery: 2FA required");
            var shell = _services.GetRequiredService<ShellViewModel>();
            if (!await TryInvokeOnUiAsync(() =>
                {
                    _navigation.ShowSessionExpiredOverlay(false);
                    _navigation.NavigateTo(NavigationPage.TwoFactor);
                    shell.RefreshCurrentView();

                    // The hint is set only if navigation produced the two-factor view model, and a
                    // null result message falls back to the default text.
                    if (shell.CurrentViewModel is TwoFactorViewModel twoFactor)
                    {
                        twoFactor.Hint = result.Message
                            ?? "SSO СДЭК отправил код на ваш телефон. Введите его для продолжения работы.";
                        twoFactor.ErrorMessage = null;
                    }
                }))
            {
                return RecoveryOutcome.Failed;
            }

            return RecoveryOutcome.AwaitingTwoFactor;
        }

        AppLog.Warning($"Session recovery step failed: {result.Step} {result.Message}");
        return RecoveryOutcome.Failed;
    }

    /// <summary>
    /// Only Scan, Warehouse and Receiving are restored; for any other page, EnsureEnteredApp moves
    /// the user from Login or TwoFactor to Scan.
    /// </summary>
    private void RestoreReturnPage(SessionRecoveryContext? context)
    {
        if (context is null)
            return;

        var page = context.ReturnPage;
        if ((page == NavigationPage.Scan || page == NavigationPage.Warehouse ||
             page == NavigationPage.Receiving)
            && _navigation.CurrentPage != page)
        {
            _navigation.NavigateTo(page);
        }
    }

    private void EnsureEnteredApp()
    {
        if (_navigation.CurrentPage is NavigationPage.Login or NavigationPage.TwoFactor)
        {
            AppLog.Info("Session recovery: navigating to Scan after successful auth");
            _navigation.NavigateTo(NavigationPage.Scan);
        }
    }

    /// <summary>
    /// Runs on the UI thread after the view is restored. A scan is retried only if the scan view is
    /// active; a warehouse sync is not re-run, and the view only reloads its cache. Any other
    /// operation is dropped.
    /// </summary>
    private static async Task ReplayPendingOperationAsync(
        ShellViewModel shell,
        SessionRecoveryContext? context)
    {
        if (context is null)
            return;

        switch (context.Operation)
        {
            case SessionPendingOperation.ScanOrder scan
                when shell.CurrentViewModel is ScanViewModel scanVm:
                AppLog.Info($"Session recovery: replaying scan for '{scan.Query}'");
                await scanVm.RetrySearchAfterRecoveryAsync(scan.Query);
                break;

            case SessionPendingOperation.WarehouseSync:
                if (shell.CurrentViewModel is WarehouseViewModel warehouseVm)
                {
                    AppLog.Info("Session recovery: restoring warehouse from local cache (sync not auto-replayed)");
                    await warehouseVm.RestoreAfterSessionRecoveryAsync();
                }
                else
                    AppLog.Info("Session recovery: warehouse sync NOT auto-replayed (anti-ban), warehouse view not active");
                break;
        }
    }

    /// <summary>
    /// Throttled paths pass clearPending false so that a later success can still replay the
    /// operation.
    /// </summary>
    private Task ShowSessionExpiredAsync(bool clearPending = true)
    {
        if (clearPending)
            _pendingContext = null;
        return TryInvokeOnUiAsync(() =>
        {
            _navigation.ShowSessionExpiredOverlay(true);
            _services.GetRequiredService<ShellViewModel>().RefreshSessionOverlay();
        });
    }

    /// <summary>
    /// Выполняет действие на UI-потоке, если приложение ещё запущено.
    /// При фоновом обновлении JWT окно может быть закрыто — тогда пропускаем.
    /// </summary>
    private static async Task<bool> TryInvokeOnUiAsync(Action action)
    {
        // A background token refresh can outlive the window; a missing Application or a dispatcher
        // that is shutting down skips the action and returns false.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
            return false;

        await dispatcher.InvokeAsync(action);
        return true;
    }

    private static async Task<bool> TryInvokeOnUiAsync(Func<Task> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
            return false;

        // Unwrap makes the returned task complete when the async action finishes, not just when it
        // starts on the dispatcher.
        await dispatcher.InvokeAsync(() => action()).Task.Unwrap();
        return true;
    }

    /// <summary>
    /// On a throttled request, the overlay is shown only inside the app, only when it is not
    /// already visible, and only when no gateway JWT is available.
    /// </summary>
    private async Task NotifyUnauthenticatedIfNeededAsync()
    {
        if (_navigation.CurrentPage is NavigationPage.Login or NavigationPage.TwoFactor)
            return;

        if (_navigation.IsSessionExpiredOverlayVisible)
            return;

        var jwt = await _auth.GetGatewayJwtAsync();
        if (!string.IsNullOrEmpty(jwt))
            return;

        AppLog.Warning("Session recovery deferred without JWT — showing session expired overlay");
        await ShowSessionExpiredAsync(clearPending: false);
    }

    private void EnterFailureCooldown()
    {
        // Example: a failure at 10:00:00 UTC blocks both entry points until 10:10:00 UTC, unless a
        // success clears the cooldown earlier.
        _cooldownUntilUtc = DateTimeOffset.UtcNow + FailureCooldown;
        AppLog.Warning($"Session recovery cooldown until {_cooldownUntilUtc:HH:mm:ss} UTC");
    }

    private void ClearCooldown() => _cooldownUntilUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// A null message is checked as an empty string.
    /// </summary>
    private static bool LooksLikeSsoBanOrWaf(AuthResult result)
        => SsoBan.LooksLike(result.Message ?? string.Empty);

    /// <summary>
    /// Result of one silent attempt, as RunRecoveryAsync uses it.
    /// </summary>
    private enum RecoveryOutcome
    {
        Failed,
        Succeeded,
        AwaitingTwoFactor
    }
}
