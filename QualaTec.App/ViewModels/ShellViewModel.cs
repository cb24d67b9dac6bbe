using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using QualaTec.App.Services;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Cashbox;
using QualaTec.Core.Connectivity;
using QualaTec.Core.Navigation;
using QualaTec.Core.Orders;

namespace QualaTec.App.ViewModels;

/// <summary>
/// Главное окно: вкладки разделов, модель текущей страницы, боковая панель примерки, строка
/// состояния (связь, кассовая смена), рабочий/учебный режим и оверлей «Сессия истекла».
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Page and panel view models are resolved from here on each access, not held as fields.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly INavigationService _navigation;
    private readonly ITrainingModeContext _trainingMode;
    private readonly IConnectivityService _connectivity;
    private readonly ICashierShiftService _cashierShift;
    private readonly IWarehouseService _warehouseService;
    private readonly IAppUpdateService _updates;
    /// <summary>
    /// One-shot flag. It is set by RequestWarehouseCacheOnlyAfterRecovery and reset when
    /// ConsumeWarehouseCacheOnlyAfterRecovery reads it.
    /// </summary>
    private bool _warehouseCacheOnlyAfterRecovery;
    private OrderSummary? _currentOrder;

    [ObservableProperty]
    private object? _currentViewModel;

    [ObservableProperty]
    private NavigationPage _currentPage;

    [ObservableProperty]
    private string? _userDisplayName;

    [ObservableProperty]
    private string? _officeText;

    [ObservableProperty]
    private bool _isSessionExpiredOverlayVisible;

    [ObservableProperty]
    private int _warehouseReadyCount;

    /// <summary>Значок «черновик» на вкладке «Создать заказ»: есть незавершённый мастер.</summary>
    [ObservableProperty]
    private bool _hasCreateOrderDraft;

    [ObservableProperty]
    private ConnectivityLevel _internetStatus;

    [ObservableProperty]
    private ConnectivityLevel _ek5Status;

    [ObservableProperty]
    private string _internetLabel = "Интернет";

    [ObservableProperty]
    private string _ek5Label = "ЭК5";

    [ObservableProperty]
    private CashierShiftProbeResult _cashierShiftState = CashierShiftProbeResult.Unknown();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCashierShiftCommand), nameof(CloseCashierShiftCommand))]
    private bool _isCashierShiftBusy;

    public ShellViewModel(
        IServiceProvider services,
        INavigationService navigation,
        ITrainingModeContext trainingMode,
        IConnectivityService connectivity,
        ICashierShiftService cashierShift,
        IWarehouseService warehouseService,
        IAppUpdateService updates)
    {
        _services = services;
        _navigation = navigation;
        _trainingMode = trainingMode;
        _connectivity = connectivity;
        _cashierShift = cashierShift;
        _warehouseService = warehouseService;
        _updates = updates;
        _navigation.SessionExpiredOverlayChanged += RefreshSessionOverlay;
        // The status update is posted to the UI dispatcher, so the bound properties change on the
        // UI thread whichever thread raises StateChanged. When Application.Current is null, the
        // update is dropped.
        _connectivity.StateChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(ApplyConnectivity);
    }

    /// <summary>Боковая панель (одна на окно); берётся из контейнера, т.к. сама зависит от оболочки.</summary>
    public SidebarViewModel Sidebar => _services.GetRequiredService<SidebarViewModel>();

    /// <summary>
    /// This depends only on the current page, so OnCurrentPageChanged has to announce it.
    /// </summary>
    public bool IsSignedIn => CurrentPage is not (NavigationPage.Login or NavigationPage.TwoFactor);

    public bool IsTraining
    {
        get => _trainingMode.IsTraining;
        set
        {
            // Setting the same mode again returns early, which skips the view rebuild and the data
            // refreshes.
            if (value == _trainingMode.IsTraining)
                return;
            _trainingMode.SetIsTraining(value);
            AppLog.Info($"Training mode: {value}");
            OnPropertyChanged();
            OnPropertyChanged(nameof(ModeText));
            RefreshCurrentView();
            if (IsSignedIn)
            {
                // These refreshes are not awaited, so the setter returns at once. The badge and
                // count refreshes catch and log their own failures.
                _ = RefreshFittingOrdersAsync();
                _ = RefreshWarehouseReadyCountAsync();
                _ = RefreshCreateOrderDraftBadgeAsync();
            }
        }
    }

    public string ModeText => IsTraining ? "Учебный режим" : "Рабочий режим";

    partial void OnCurrentPageChanged(NavigationPage value) => OnPropertyChanged(nameof(IsSignedIn));

    /// <summary>Запуск окна: страница по итогу восстановления сессии, опрос связи.</summary>
    public async Task StartAsync(UserProfile? restoredProfile)
    {
        _connectivity.Start();
        // Applied once right away, so the status bar shows the current state before the first
        // StateChanged event.
        ApplyConnectivity();
        if (restoredProfile is null)
        {
            _navigation.NavigateTo(NavigationPage.Login);
            RefreshCurrentView();
            return;
        }

        await EnterAsync(restoredProfile.DisplayName, restoredProfile.OfficeUuid, restoredProfile.OfficeCode, restoredProfile.OfficeCity);
    }

    /// <summary>После входа (логин, код 2FA, восстановленная сессия): страница сканирования и данные офиса.</summary>
    public async Task EnterAsync(string displayName, string? officeUuid, string? officeCode, string? officeCity)
    {
        SetUser(displayName, officeUuid, officeCode, officeCity);
        _navigation.NavigateTo(NavigationPage.Scan);
        RefreshCurrentView();
        // The refreshes run one after another. The cashier shift probe comes last and starts only
        // after the badges have finished.
        await RefreshFittingOrdersAsync();
        await RefreshWarehouseReadyCountAsync();
        await RefreshCreateOrderDraftBadgeAsync();
        await RefreshCashierShiftAsync();
    }

    public void SetUser(string displayName, string? officeUuid, string? officeCode, string? officeCity)
    {
        UserDisplayName = displayName;
        // Blank parts are skipped with no separator left behind. For example, code 12 and city
        // Тула give "12 · Тула", code 12 alone gives "12", and neither part gives an empty string.
        OfficeText = string.Join(" · ", new[] { officeCode, officeCity }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// This only stores the order. It must come before navigating to OrderCard and calling
    /// RefreshCurrentView.
    /// </summary>
    public void SetCurrentOrder(OrderSummary order) => _currentOrder = order;

    public void RequestWarehouseCacheOnlyAfterRecovery() => _warehouseCacheOnlyAfterRecovery = true;

    /// <summary>Флаг «после восстановления сессии склад только из кэша» — читается один раз.</summary>
    public bool ConsumeWarehouseCacheOnlyAfterRecovery()
    {
        var value = _warehouseCacheOnlyAfterRecovery;
        _warehouseCacheOnlyAfterRecovery = false;
        return value;
    }

    /// <summary>
    /// Новая модель для текущей страницы; карточка заказа открывается для заказа из SetCurrentOrder.
    /// Содержимое сначала очищается: иначе WPF оставит прежний вид той же страницы, и его Loaded
    /// для новой модели не сработает.
    /// </summary>
    public void RefreshCurrentView()
    {
        CurrentPage = _navigation.CurrentPage;
        CurrentViewModel = null;
        // OrderCard with no stored order, and any unlisted page, yields a null view model.
        CurrentViewModel = CurrentPage switch
        {
            NavigationPage.Login => _services.GetRequiredService<LoginViewModel>(),
            NavigationPage.TwoFactor => _services.GetRequiredService<TwoFactorViewModel>(),
            NavigationPage.Scan => _services.GetRequiredService<ScanViewModel>(),
            NavigationPage.Warehouse => _services.GetRequiredService<WarehouseViewModel>(),
            NavigationPage.Receiving => _services.GetRequiredService<ReceivingViewModel>(),
            NavigationPage.OrderCard when _currentOrder is { } order => LoadOrderCard(order),
            NavigationPage.CreateOrder => _services.GetRequiredService<CreateOrderViewModel>(),
            _ => null,
        };
    }

    private OrderCardViewModel LoadOrderCard(OrderSummary order)
    {
        var card = _services.GetRequiredService<OrderCardViewModel>();
        card.Load(order);
        return card;
    }

    public Task RefreshFittingOrdersAsync() => Sidebar.RefreshFittingOrdersAsync();

    /// <summary>После сохранения или очистки черновика мастера создания заказа (и при входе, смене режима).</summary>
    public async Task RefreshCreateOrderDraftBadgeAsync()
    {
        try
        {
            // The draft service is resolved per call. On failure, the badge keeps its previous
            // value and only a warning is logged.
            HasCreateOrderDraft = await _services.GetRequiredService<ICreateOrderDraftService>().HasProgressAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warning("Create-order draft badge: " + ex.Message);
        }
    }

    public void RefreshSessionOverlay() => IsSessionExpiredOverlayVisible = _navigation.IsSessionExpiredOverlayVisible;

    public async Task RefreshWarehouseReadyCountAsync()
    {
        try
        {
            // On failure, the previous count stays on the badge.
            WarehouseReadyCount = await _warehouseService.GetReadyForIssueCountAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warning("Warehouse ready count: " + ex.Message);
        }
    }

    public async Task RefreshCashierShiftAsync()
    {
        // This goes through the busy guard, so a probe requested while a shift operation runs is
        // dropped.
        await RunCashierShiftAsync(async () => CashierShiftState = await _cashierShift.ProbeAsync());
    }

    [RelayCommand]
    private void SelectSection(AppSection section)
    {
        _navigation.NavigateTo(section switch
        {
            AppSection.Warehouse => NavigationPage.Warehouse,
            AppSection.CreateOrder => NavigationPage.CreateOrder,
            AppSection.Receiving => NavigationPage.Receiving,
            _ => NavigationPage.Scan,
        });
        // Any unmapped section falls back to the scan page.
        RefreshCurrentView();
    }

    /// <summary>Из оверлея «Сессия истекла» — на страницу входа.</summary>
    [RelayCommand]
    private void SignInAgain()
    {
        // The overlay is hidden before navigating, so the login page is not covered by it.
        _navigation.ShowSessionExpiredOverlay(false);
        _navigation.NavigateTo(NavigationPage.Login);
        RefreshCurrentView();
    }

    [RelayCommand]
    private void ShowAbout() => AboutDialog.Show(null, _updates);

    /// <summary>Режим стойки самообслуживания: экран клиента поверх окна, выход — по PIN.</summary>
    public bool IsKioskMode => _services.GetRequiredService<IKioskModeService>().IsKioskMode;

    public KioskViewModel Kiosk => _services.GetRequiredService<KioskViewModel>();

    [RelayCommand]
    private void EnterKioskMode()
    {
        // The kiosk screen is sent to its home screen before the mode switches on, so it starts on
        // that screen.
        Kiosk.GoHomeCommand.Execute(null);
        _services.GetRequiredService<IKioskModeService>().EnterKioskMode();
        OnPropertyChanged(nameof(IsKioskMode));
    }

    /// <summary>PIN из <c>KioskPinDialog</c> (Ctrl+Shift+F12); неверный — сообщение, стойка остаётся.</summary>
    public void ExitKioskMode(string pin)
    {
        if (!_services.GetRequiredService<IKioskModeService>().TryExitKioskMode(pin))
            TorrirelDialog.ShowError(Application.Current?.MainWindow, "Режим стойки", "Неверный PIN.", "Закрыть");
        // Raised on both outcomes. After a wrong PIN the value is unchanged and the stand stays.
        OnPropertyChanged(nameof(IsKioskMode));
    }

    [RelayCommand(CanExecute = nameof(CanChangeCashierShift))]
    private async Task OpenCashierShiftAsync()
    {
        if (TorrirelDialog.Confirm(Application.Current?.MainWindow, CashierShiftDialogs.OpenConfirmTitle,
                CashierShiftDialogs.OpenConfirmMessage, "Открыть смену", "Отмена"))
            await ChangeCashierShiftAsync(() => _cashierShift.OpenShiftAsync(), "Не удалось открыть смену");
    }

    [RelayCommand(CanExecute = nameof(CanChangeCashierShift))]
    private async Task CloseCashierShiftAsync()
    {
        if (TorrirelDialog.Confirm(Application.Current?.MainWindow, CashierShiftDialogs.CloseConfirmTitle,
                CashierShiftDialogs.CloseConfirmMessage, "Закрыть смену", "Отмена"))
            await ChangeCashierShiftAsync(() => _cashierShift.CloseShiftAsync(), "Не удалось закрыть смену");
    }

    private bool CanChangeCashierShift() => !IsCashierShiftBusy;

    private async Task ChangeCashierShiftAsync(Func<Task<CashierShiftOperationResult>> change, string errorTitle)
    {
        // result stays null when the change throws or when the guard skips the call. Then no
        // dialog appears, and any exception reaches the user only through CashierShiftState.
        CashierShiftOperationResult? result = null;
        await RunCashierShiftAsync(async () =>
        {
            result = await change();
            // A state returned by the operation is used as is. A separate probe runs only when the
            // operation returns none.
            CashierShiftState = result.ProbeAfter ?? await _cashierShift.ProbeAsync();
        });
        if (result is { Success: false })
            TorrirelDialog.ShowError(Application.Current?.MainWindow, errorTitle, result.ErrorMessage ?? "Ошибка кассы", "Закрыть");
    }

    private async Task RunCashierShiftAsync(Func<Task> action)
    {
        // CanExecute covers the buttons, but RefreshCashierShiftAsync also enters here, so
        // overlapping calls are silently skipped.
        if (IsCashierShiftBusy)
            return;
        IsCashierShiftBusy = true;
        try
        {
            await action();
        }
        catch (UnauthorizedAccessException)
        {
            // An expired session leaves CashierShiftState unchanged and hands off to session
            // recovery instead of showing an error.
            _services.GetRequiredService<ISessionRecoveryService>().RequestRecovery();
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "Cashier shift");
            CashierShiftState = CashierShiftProbeResult.Error(ex.Message);
        }
        finally
        {
            IsCashierShiftBusy = false;
        }
    }

    private void ApplyConnectivity()
    {
        InternetStatus = _connectivity.InternetStatus;
        Ek5Status = _connectivity.Ek5Status;
        InternetLabel = _connectivity.InternetLabel;
        Ek5Label = _connectivity.Ek5Label;
    }
}
