/*
 * Backs the warehouse order list: orders come either from a local cache or from a sync through the
 * warehouse service, the full set is kept in _allOrders, and the bound Orders collection is
 * rebuilt from it on every search or passport-filter change. Each load path increments
 * _loadGeneration and, after an await, drops its results if a newer load has started since, so
 * only the latest load writes status, error and loading state. Session expiry is passed to the
 * recovery service; RestoreAfterSessionRecoveryAsync then shows the cache and
 * SyncAfterRecoveryAsync repeats the sync. Opening an order loads its details, may add it to
 * fitting orders and navigates to the order card.
 */
using System.Collections.ObjectModel;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Options;
using QualaTec.Core.Orders;
using QualaTec.Core.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;

namespace QualaTec.App.ViewModels;

public partial class WarehouseViewModel : ObservableObject
{
    private readonly IWarehouseService _warehouseService;
    private readonly IOrderPrintCacheService _printCache;
    private readonly IOrderService _orderService;
    private readonly IFittingOrderService _fittingOrderService;
    private readonly IEk5AuthService _auth;
    private readonly INavigationService _navigation;
    private readonly ISessionRecoveryService _sessionRecovery;
    private readonly ShellViewModel _shell;
    private readonly SidebarViewModel _sidebar;
    /// <summary>
    /// Read once from IOptions at construction; supplies the auto-refresh interval used by
    /// InitializeAsync.
    /// </summary>
    private readonly CacheOptions _cacheOptions;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isProgressIndeterminate = true;

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private double _progressMaximum = 1;

    [ObservableProperty]
    private string _loadingStatus = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string _emptyStateText = "Нажмите «Обновить», чтобы загрузить заказы склада";

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PassportFilterLabel))]
    private bool _passportFilterEnabled;

    public ObservableCollection<OrderSummary> Orders { get; } = [];

    /// <summary>
    /// Unfiltered result of the last cache read; Orders holds only the subset that passes the
    /// current search and passport filter.
    /// </summary>
    private readonly List<OrderSummary> _allOrders = [];
    /// <summary>
    /// Empty-state text for when no orders exist at all; each load path sets it and
    /// UpdateEmptyStateForFilter falls back to it.
    /// </summary>
    private string _baseEmptyStateText = "Нажмите «Обновить», чтобы загрузить заказы склада";
    /// <summary>
    /// Load generation counter: a load captures the incremented value and treats a mismatch after
    /// an await as a sign that it has been superseded.
    /// </summary>
    private int _loadGeneration;

    public WarehouseViewModel(
        IWarehouseService warehouseService,
        IOrderPrintCacheService printCache,
        IOrderService orderService,
        IFittingOrderService fittingOrderService,
        IEk5AuthService auth,
        INavigationService navigation,
        ISessionRecoveryService sessionRecovery,
        ShellViewModel shell,
        SidebarViewModel sidebar,
        IOptions<CacheOptions> cacheOptions)
    {
        _warehouseService = warehouseService;
        _printCache = printCache;
        _orderService = orderService;
        _fittingOrderService = fittingOrderService;
        _auth = auth;
        _navigation = navigation;
        _sessionRecovery = sessionRecovery;
        _shell = shell;
        _sidebar = sidebar;
        _cacheOptions = cacheOptions.Value;
    }

    public string PassportFilterLabel
        => PassportOrdersCount > 0
            ? $"Паспорт · {PassportOrdersCount}"
            : "Паспорт";

    /// <summary>
    /// Counted over _allOrders rather than Orders, so the label keeps the total number of passport
    /// orders while a search narrows the list.
    /// </summary>
    public int PassportOrdersCount
        => WarehouseOrderSearch.CountByIssueMethod(_allOrders, IssueMethod.Passport);

    /// <summary>
    /// Calls the sync directly, so unlike the Refresh command it is not blocked by CanRefresh while
    /// IsLoading is true.
    /// </summary>
    public async Task SyncAfterRecoveryAsync()
    {
        await RefreshCoreAsync();
    }

    public async Task RestoreAfterSessionRecoveryAsync()
    {
        // Incrementing here makes any sync still in flight discard its results and skip clearing
        // the loading state in its finally block, which is why IsLoading is reset here.
        var generation = Interlocked.Increment(ref _loadGeneration);
        ErrorMessage = null;
        IsLoading = false;
        LoadingStatus = string.Empty;

        await LoadCachedOnlyAsync();

        if (generation != _loadGeneration)
            return;

        StatusMessage = _allOrders.Count > 0
            ? "Сессия восстановлена — показан локальный кеш · нажмите «↻» для обновления с ЭК5"
            : "Сессия восстановлена — нажмите «↻», чтобы загрузить заказы склада";
        _baseEmptyStateText = _allOrders.Count == 0
            ? "Нажмите «↻», чтобы загрузить заказы склада"
            : string.Empty;
        UpdateEmptyStateForFilter();
    }

    private bool CanRefresh => !IsLoading;

    partial void OnIsLoadingChanged(bool value)
    {
        // Keeps the Refresh button disabled for the whole time any load or order opening holds
        // IsLoading.
        RefreshCommand.NotifyCanExecuteChanged();
    }

    partial void OnSearchQueryChanged(string value)
    {
        ClearSearchCommand.NotifyCanExecuteChanged();
        ApplyOrderFilter();
    }

    partial void OnPassportFilterEnabledChanged(bool value)
    {
        ApplyOrderFilter();
    }

    [RelayCommand]
    private void TogglePassportFilter()
    {
        PassportFilterEnabled = !PassportFilterEnabled;
    }

    [RelayCommand(CanExecute = nameof(CanClearSearch))]
    private void ClearSearch()
    {
        SearchQuery = string.Empty;
    }

    private bool CanClearSearch() => !string.IsNullOrWhiteSpace(SearchQuery);

    public async Task InitializeAsync()
    {
        if (IsLoading)
            return;

        // When the shell reports a pending cache-only restore after recovery, the cache is shown
        // and no sync or auto-refresh is attempted.
        if (_shell.ConsumeWarehouseCacheOnlyAfterRecovery())
        {
            await RestoreAfterSessionRecoveryAsync();
            return;
        }

        var generation = Interlocked.Increment(ref _loadGeneration);
        var lastSyncAt = await _warehouseService.GetLastWarehouseSyncAtAsync();
        if (generation != _loadGeneration)
            return;

        // The sync time already read is passed to LoadCachedOnlyAsync below so it is not queried a
        // second time.
        if (WarehouseCacheRefreshRules.ShouldAutoRefresh(
                lastSyncAt,
                DateTime.UtcNow,
                _cacheOptions.WarehouseAutoRefreshMinutes))
        {
            await RefreshAsync();
            return;
        }

        await LoadCachedOnlyAsync(lastSyncAt);
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        await RefreshCoreAsync();
    }

    private async Task RefreshCoreAsync()
    {
        var generation = Interlocked.Increment(ref _loadGeneration);
        IsLoading = true;
        ErrorMessage = null;
        StatusMessage = null;
        LoadingStatus = "Подключение к ЭК5…";
        IsProgressIndeterminate = true;
        ProgressValue = 0;
        ProgressMaximum = 1;

        // Progress<T> captures the synchronization context it is created on, so ApplyProgress runs
        // there rather than on the service's thread.
        var progress = new Progress<WarehouseSyncProgress>(ApplyProgress);
        try
        {
            var result = await _warehouseService.SyncAsync(progress);
            if (generation != _loadGeneration)
                return;

            await ReloadOrdersAsync();
            await _shell.RefreshWarehouseReadyCountAsync();
            _baseEmptyStateText = _allOrders.Count > 0
                ? string.Empty
                : result.Message ?? "Нет заказов на складе текущего офиса";
            UpdateEmptyStateForFilter();
            // An offline-cache result shows the service message even when it is null; an online
            // result falls back to the count summary built from the cache and the result.
            StatusMessage = result.UsedOfflineCache
                ? result.Message
                : result.Message ?? BuildSyncStatusMessage(_allOrders.Count, result);

            if (result.RequiresSessionRecovery)
                _sessionRecovery.RequestRecovery(new SessionPendingOperation.WarehouseSync());

            // Prefetching uses the filtered Orders, so only the orders currently shown get their
            // print forms fetched.
            if (Orders.Count > 0 && !result.UsedOfflineCache)
                await PrefetchPrintFormsAsync(progress);
        }
        catch (UnauthorizedAccessException)
        {
            if (generation != _loadGeneration)
                return;

            // Shows whatever is cached before requesting recovery; an unauthorized error rethrown
            // from prefetching also ends up here.
            await LoadCachedOnlyAsync();
            StatusMessage = Orders.Count > 0
                ? "Сессия истекла — показан локальный кеш · восстанавливаем…"
                : "Сессия истекла — восстанавливаем…";
            _sessionRecovery.RequestRecovery(new SessionPendingOperation.WarehouseSync());
        }
        catch (Exception ex)
        {
            if (generation != _loadGeneration)
                return;

            ErrorMessage = ex.Message;
            await LoadCachedOnlyAsync();
        }
        finally
        {
            if (generation == _loadGeneration)
            {
                IsLoading = false;
                LoadingStatus = string.Empty;
            }
        }
    }

    [RelayCommand]
    private async Task OpenOrderAsync(OrderSummary? order)
    {
        if (order is null)
            return;

        var syncRunning = IsLoading;
        IsLoading = true;
        LoadingStatus = $"Открытие заказа {order.OrderNumber}…";
        IsProgressIndeterminate = true;
        ErrorMessage = null;
        try
        {
            // Falls back from fresh details to cached details to the summary itself, so an order
            // can still open when both detail lookups return null.
            var loaded = await _orderService.LoadDetailsAsync(order.OrderNumber)
                ?? await _orderService.TryGetCachedDetailsAsync(order.OrderNumber)
                ?? order;

            var profile = await _auth.GetCurrentUserProfileAsync();
            if (OrderIssueRules.CanIssue(loaded, profile?.OfficeCode))
            {
                await _fittingOrderService.AddAsync(loaded);
                await _sidebar.RefreshFittingOrdersAsync();
            }

            _shell.SetCurrentOrder(loaded);
            _navigation.NavigateTo(NavigationPage.OrderCard, NavigationPage.Warehouse);
            _shell.RefreshCurrentView();
        }
        catch (UnauthorizedAccessException)
        {
            // Recovery is requested without a pending operation, so the order is not reopened
            // afterwards.
            _sessionRecovery.RequestRecovery();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // A warehouse sync still running keeps its own loading state.
            if (!syncRunning)
            {
                IsLoading = false;
                LoadingStatus = string.Empty;
            }
        }
    }

    private async Task PrefetchPrintFormsAsync(IProgress<WarehouseSyncProgress> progress)
    {
        try
        {
            // Sets IsLoading back to true and clears it in finally whatever the generation; an
            // unauthorized error is rethrown for RefreshCoreAsync to handle, while any other
            // failure is ignored.
            IsLoading = true;
            var ids = Orders.Select(x => x.OrderNumber).ToList();
            var prefetched = await _printCache.PrefetchWaybillsAsync(ids, progress);
            if (prefetched > 0)
                StatusMessage = $"{StatusMessage} · печатных форм: {prefetched}";
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
        catch
        {
            // Печатные формы подгружаются точечно при печати — не блокируем список заказов.
        }
        finally
        {
            IsLoading = false;
            LoadingStatus = string.Empty;
        }
    }

    private void ApplyProgress(WarehouseSyncProgress progress)
    {
        LoadingStatus = progress.Message;
        IsProgressIndeterminate = progress.IsIndeterminate;
        // Total and Current are applied only for determinate progress; for example Total 20 and
        // Current 5 show the bar a quarter full, and indeterminate reports keep the previous
        // values.
        if (!progress.IsIndeterminate)
        {
            ProgressMaximum = progress.Total;
            ProgressValue = progress.Current;
        }
    }

    private async Task ReloadOrdersAsync()
    {
        // The cached list replaces _allOrders entirely before filtering, so orders missing from
        // the cache disappear from the view.
        var orders = await _warehouseService.GetCachedAtOfficeAsync();
        _allOrders.Clear();
        _allOrders.AddRange(orders);
        ApplyOrderFilter();
    }

    private void ApplyOrderFilter()
    {
        var filtered = WarehouseOrderSearch.Filter(
            _allOrders,
            SearchQuery,
            PassportFilterEnabled ? IssueMethod.Passport : null);
        // Orders is get-only and is cleared and refilled in place, so bindings keep the same
        // collection instance.
        Orders.Clear();
        foreach (var order in filtered)
            Orders.Add(order);

        // The passport count and label are computed from _allOrders and are not generated
        // observable properties, so their change is raised here by hand.
        OnPropertyChanged(nameof(PassportOrdersCount));
        OnPropertyChanged(nameof(PassportFilterLabel));
        UpdateEmptyStateForFilter();
    }

    /// <summary>
    /// Checks run in priority order: no orders at all, then an empty passport filter, then an empty
    /// search, then the base text. For example, with the passport filter on, a query of "  123 "
    /// and no match, the passport message quotes «123» trimmed.
    /// </summary>
    private void UpdateEmptyStateForFilter()
    {
        if (_allOrders.Count == 0)
        {
            EmptyStateText = _baseEmptyStateText;
            return;
        }

        if (Orders.Count == 0 && PassportFilterEnabled)
        {
            EmptyStateText = string.IsNullOrWhiteSpace(SearchQuery)
                ? "Нет заказов с выдачей по паспорту"
                : $"Нет заказов с выдачей по паспорту по запросу «{SearchQuery.Trim()}»";
            return;
        }

        if (Orders.Count == 0 && !string.IsNullOrWhiteSpace(SearchQuery))
        {
            EmptyStateText = $"Ничего не найдено по запросу «{SearchQuery.Trim()}»";
            return;
        }

        EmptyStateText = Orders.Count == 0 ? _baseEmptyStateText : string.Empty;
    }

    /// <summary>
    /// Passing lastSyncAt skips a second query for the sync time. Every exception is swallowed, so
    /// callers get the cached list or an unchanged one and never an error from this method.
    /// </summary>
    private async Task LoadCachedOnlyAsync(DateTime? lastSyncAt = null)
    {
        try
        {
            await ReloadOrdersAsync();
            await _shell.RefreshWarehouseReadyCountAsync();
            _baseEmptyStateText = _allOrders.Count == 0
                ? "Нажмите «↻», чтобы загрузить заказы склада"
                : string.Empty;
            UpdateEmptyStateForFilter();
            var syncAt = lastSyncAt ?? await _warehouseService.GetLastWarehouseSyncAtAsync();
            StatusMessage = BuildCachedStatusMessage(syncAt);
        }
        catch (UnauthorizedAccessException)
        {
            // Сессию восстанавливает вызывающий метод; не оставляем приложение в состоянии ошибки.
        }
        catch
        {
            // Оставляем пустой список при отсутствии кеша.
        }
    }

    private static string BuildCachedStatusMessage(DateTime? lastSyncAtUtc)
    {
        if (lastSyncAtUtc is null)
            return "Показан локальный кеш";

        // The stored UTC time is converted to local time and shown as day.month and hour:minute,
        // without a year.
        var local = lastSyncAtUtc.Value.ToLocalTime();
        return $"Показан кеш · обновлён {local:dd.MM HH:mm}";
    }

    private static string BuildSyncStatusMessage(int cachedCount, WarehouseSyncResult result)
    {
        // With RemoteFoundCount 15, a cache count of 12 and DetailsCachedCount 10, the result
        // reads "На складе: 12 · из ЭК5: 15 · детали: 10"; with RemoteFoundCount 0 only the cache
        // count is shown.
        var message = result.RemoteFoundCount > 0
            ? $"На складе: {cachedCount} · из ЭК5: {result.RemoteFoundCount} · детали: {result.DetailsCachedCount}"
            : $"На складе: {cachedCount}";

        if (result.PrintFormsCachedCount > 0)
            message += $" · печатных форм: {result.PrintFormsCachedCount}";

        return message;
    }
}
