using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.App.Services;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Navigation;

namespace QualaTec.App.ViewModels;

/// <summary>
/// Вход в ЭК5: логин (без домена дополняется @torrirel.ru) и пароль, сохранённые входы текущего
/// режима с запомненным паролем, пауза после блокировки SSO.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly IEk5AuthService _auth;
    private readonly INavigationService _navigation;
    private readonly ITrainingModeContext _trainingMode;
    private readonly SavedAccountsStore _savedAccounts;
    private readonly ShellViewModel _shell;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _login = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _rememberPassword;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private bool _isBusy;

    public LoginViewModel(
        IEk5AuthService auth,
        INavigationService navigation,
        ITrainingModeContext trainingMode,
        SavedAccountsStore savedAccounts,
        ShellViewModel shell)
    {
        _auth = auth;
        _navigation = navigation;
        _trainingMode = trainingMode;
        _savedAccounts = savedAccounts;
        _shell = shell;

        // Only logins of the current mode (training or not) are listed. The list is filled once
        // here, and a later Upsert does not add to it.
        foreach (var account in _savedAccounts.List(_trainingMode.IsTraining))
            SavedLogins.Add(account.Login);
        // The last login used in this mode is pre-filled, with its password when one was stored.
        if (_savedAccounts.GetLastUsed(_trainingMode.IsTraining) is { } last)
            Fill(last);
    }

    /// <summary>Пароль сменён не из поля ввода (выбран сохранённый вход) — вид обновляет PasswordBox.</summary>
    public event Action? PasswordExternallyChanged;

    public ObservableCollection<string> SavedLogins { get; } = [];

    [RelayCommand]
    private void SelectSavedLogin(string login)
    {
        if (_savedAccounts.Find(login, _trainingMode.IsTraining) is { } account)
            Fill(account);
    }

    /// <summary>
    /// The login must contain non-space text, but the password only needs to be non-empty, so a
    /// password of spaces is accepted.
    /// </summary>
    private bool CanSignIn() => !IsBusy && !string.IsNullOrWhiteSpace(Login) && !string.IsNullOrEmpty(Password);

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        ErrorMessage = null;
        if (!TorrirelEmailNormalizer.TryNormalize(Login, out var email, out var error))
        {
            ErrorMessage = error;
            return;
        }

        // The cooldown is checked before IsBusy is set, so no request is sent while the SSO pause
        // lasts.
        var wait = SsoCooldownStore.Remaining();
        if (wait > TimeSpan.Zero)
        {
            ErrorMessage = $"SSO временно ограничил вход. Повторите через {Math.Ceiling(wait.TotalMinutes)} мин.";
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _auth.LoginAsync(email, Password, RememberPassword);
            // Credentials are stored only once the password is accepted (success or a
            // second-factor prompt). Failed attempts are never saved.
            if (result.Step is AuthStep.Success or AuthStep.NeedTwoFactor)
                _savedAccounts.Upsert(email, Password, RememberPassword, _trainingMode.IsTraining);

            if (result.Step == AuthStep.Success)
            {
                await _shell.EnterAsync(result.DisplayName ?? email, result.OfficeUuid, result.OfficeCode, result.OfficeCity);
                return;
            }

            if (result.Step == AuthStep.NeedTwoFactor)
            {
                _navigation.NavigateTo(NavigationPage.TwoFactor);
                // The current view is refreshed first, so CurrentViewModel is the new two-factor
                // instance that receives the hint.
                _shell.RefreshCurrentView();
                if (_shell.CurrentViewModel is TwoFactorViewModel twoFactor)
                    twoFactor.Hint = result.Message;
                return;
            }

            if (SsoBan.LooksLike(result.Message))
            {
                // Arm starts the pause that Remaining reports on the next attempt.
                SsoCooldownStore.Arm();
                ErrorMessage = $"SSO ограничил вход (слишком много попыток). Повторите через {SsoBan.LoginCooldown.TotalMinutes:0} мин.";
                return;
            }

            ErrorMessage = result.Message ?? "Не удалось войти.";
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "Login");
            ErrorMessage = "Не удалось войти: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Fill(SavedAccountInfo account)
    {
        Login = account.Login;
        Password = account.Password ?? string.Empty;
        // The remember flag follows whether a password was stored for this account.
        RememberPassword = account.Password is not null;
        // Raised after Password is set, so the view copies the new value into its password box.
        PasswordExternallyChanged?.Invoke();
    }
}
