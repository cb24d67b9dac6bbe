using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.App.Services;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Navigation;

namespace QualaTec.App.ViewModels;

/// <summary>
/// Второй шаг входа: код, повторная отправка, другой канал. Если код запросило восстановление
/// сессии, его завершает <see cref="ISessionRecoveryService"/>.
/// </summary>
public partial class TwoFactorViewModel : ObservableObject
{
    private readonly IEk5AuthService _auth;
    private readonly ISessionRecoveryService _sessionRecovery;
    private readonly INavigationService _navigation;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Each countdown takes a new value; an older countdown stops as soon as the value changes.
    /// </summary>
    private int _resendGeneration;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string _code = string.Empty;

    [ObservableProperty]
    private string? _hint;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand), nameof(ResendCommand), nameof(SendChannelCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResendCommand))]
    private bool _canResend;

    [ObservableProperty]
    private string? _resendText;

    public TwoFactorViewModel(
        IEk5AuthService auth,
        ISessionRecoveryService sessionRecovery,
        INavigationService navigation,
        ShellViewModel shell)
    {
        _auth = auth;
        _sessionRecovery = sessionRecovery;
        _navigation = navigation;
        _shell = shell;
        // The constructor reads the pending challenge, so this view model must be created after a
        // code has been requested.
        ApplyChallenge();
    }

    /// <summary>Другие каналы кода; индекс канала для ЭК5 — позиция в списке + 1.</summary>
    public ObservableCollection<string> Channels { get; } = [];

    private bool CanConfirm() => !IsBusy && !string.IsNullOrWhiteSpace(Code);

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        var result = await RunAsync(() => _auth.SubmitTwoFactorAsync(Code.Trim()));
        // A null result means RunAsync has already shown the error.
        if (result is null)
            return;

        if (result.Step != AuthStep.Success)
        {
            ShowFailure(result);
            return;
        }

        // When session recovery takes the result, the shell is not entered again.
        if (await _sessionRecovery.TryCompleteRecoveryAfterTwoFactorAsync(result))
            return;
        await _shell.EnterAsync(result.DisplayName ?? "Пользователь", result.OfficeUuid, result.OfficeCode, result.OfficeCity);
    }

    private bool CanResendCode() => !IsBusy && CanResend;

    [RelayCommand(CanExecute = nameof(CanResendCode))]
    private async Task ResendAsync() => ApplyResult(await RunAsync(() => _auth.ResendTwoFactorCodeAsync()));

    private bool CanSendChannel() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSendChannel))]
    private async Task SendChannelAsync(string channel)
    {
        // IndexOf returns -1 for an unknown channel, which gives 0 and is skipped; the first
        // channel is sent as 1.
        var index = Channels.IndexOf(channel) + 1;
        if (index > 0)
            ApplyResult(await RunAsync(() => _auth.SendOtpChannelAsync(index)));
    }

    [RelayCommand]
    private void BackToLogin()
    {
        _navigation.NavigateTo(NavigationPage.Login);
        _shell.RefreshCurrentView();
    }

    private async Task<AuthResult?> RunAsync(Func<Task<AuthResult>> call)
    {
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            return await call();
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "Two-factor");
            ErrorMessage = "Ошибка: " + ex.Message;
            return null;
        }
        finally
        {
            // IsBusy is cleared in the finally block, so the commands are enabled again after a
            // failure too.
            IsBusy = false;
        }
    }

    private void ApplyResult(AuthResult? result)
    {
        if (result is null)
            return;
        if (result.Step != AuthStep.NeedTwoFactor)
        {
            ShowFailure(result);
            return;
        }

        Hint = result.Message;
        // An empty code also disables Confirm until a code is entered for the new challenge.
        Code = string.Empty;
        ApplyChallenge();
    }

    /// <summary>Неверный код — ошибка здесь; тех. сбой сервиса кода — назад на вход с текстом.</summary>
    private void ShowFailure(AuthResult result)
    {
        if (!result.LeaveCodePage)
        {
            ErrorMessage = result.Message ?? "Код не принят.";
            return;
        }

        BackToLogin();
        // The message is set only if the shell has switched to the login view model after
        // navigating.
        if (_shell.CurrentViewModel is LoginViewModel login)
            login.ErrorMessage = result.Message;
    }

    /// <summary>Каналы и пауза до повторной отправки — из текущего запроса кода.</summary>
    private void ApplyChallenge()
    {
        var challenge = _auth.PendingOtp;
        Channels.Clear();
        foreach (var channel in challenge?.Channels ?? [])
            Channels.Add(channel);
        // ??= keeps a hint already set from a resend result instead of the challenge's own hint.
        Hint ??= challenge?.Hint;
        // Not awaited on purpose. With no challenge or zero seconds, resend is enabled at once.
        _ = UnlockResendAsync(challenge?.RepeatAfterSeconds ?? 0, challenge?.RepeatCaption);
    }

    private async Task UnlockResendAsync(int seconds, string? caption)
    {
        // Starting a new countdown, for example after a resend, stops the previous one at its next
        // check.
        var generation = ++_resendGeneration;
        CanResend = false;
        for (var left = seconds; left > 0; left--)
        {
            if (generation != _resendGeneration)
                return;
            ResendText = $"Отправить повторно можно через {left} с";
            await Task.Delay(TimeSpan.FromSeconds(1));
        }

        if (generation != _resendGeneration)
            return;
        ResendText = caption;
        CanResend = true;
    }
}
