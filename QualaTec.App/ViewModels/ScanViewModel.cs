using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.App.Services;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Navigation;
using QualaTec.Core.Orders;

namespace QualaTec.App.ViewModels;

/// <summary>
/// Приём / выдача: поиск заказа по номеру или ШК (ввод или сканер-клавиатура) и переход в
/// карточку. Истёкшая сессия — поиск повторится после восстановления.
/// </summary>
public partial class ScanViewModel : ObservableObject, IBarcodeWedgeInput
{
    private readonly IOrderService _orderService;
    private readonly INavigationService _navigation;
    private readonly ISessionRecoveryService _sessionRecovery;
    private readonly ShellViewModel _shell;
    private readonly StringBuilder _wedgeBuffer = new();

    /// <summary>
    /// Both commands depend on the query text. Search needs non-blank text; clear needs any text at
    /// all.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand), nameof(ClearSearchCommand))]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    private bool _isSearching;

    [ObservableProperty]
    private bool _isSearchFieldFocused;

    public ScanViewModel(
        IOrderService orderService,
        INavigationService navigation,
        ISessionRecoveryService sessionRecovery,
        ShellViewModel shell)
    {
        _orderService = orderService;
        _navigation = navigation;
        _sessionRecovery = sessionRecovery;
        _shell = shell;
    }

    /// <summary>Ввод в поле при фокусе заменяет буфер сканера, как на экране приёма.</summary>
    partial void OnSearchQueryChanged(string value)
    {
        if (IsSearchFieldFocused)
        {
            _wedgeBuffer.Clear();
            _wedgeBuffer.Append(value);
        }
    }

    private bool CanSearch() => !IsSearching && !string.IsNullOrWhiteSpace(SearchQuery);

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private Task SearchAsync() => SearchCoreAsync(SearchQuery);

    /// <summary>
    /// IsNullOrEmpty here, against IsNullOrWhiteSpace in CanSearch, means a whitespace-only field
    /// can be cleared but not searched.
    /// </summary>
    private bool CanClearSearch() => !string.IsNullOrEmpty(SearchQuery);

    [RelayCommand(CanExecute = nameof(CanClearSearch))]
    private void ClearSearch()
    {
        SearchQuery = string.Empty;
        ErrorMessage = null;
        ClearWedgeBuffer();
    }

    /// <summary>Повтор поиска, прерванного истёкшей сессией.</summary>
    public async Task RetrySearchAfterRecoveryAsync(string query)
    {
        // The field shows the retried query, so a failed retry leaves it there for correction.
        SearchQuery = query;
        await SearchCoreAsync(query);
    }

    public bool HasWedgeInput => _wedgeBuffer.Length > 0;

    /// <summary>Символ сканера, пришедший не в поле поиска.</summary>
    public void AppendWedgeChar(char ch)
    {
        // Unlike the receiving screen, there is no empty-input check. The char always lands in the
        // buffer and then in the field.
        _wedgeBuffer.Append(ch);
        SearchQuery = _wedgeBuffer.ToString();
    }

    public void RemoveLastWedgeChar()
    {
        if (_wedgeBuffer.Length == 0)
            return;
        _wedgeBuffer.Length--;
        SearchQuery = _wedgeBuffer.ToString();
    }

    public void ClearWedgeBuffer() => _wedgeBuffer.Clear();

    public async Task CommitWedgeInputAsync()
    {
        if (_wedgeBuffer.Length == 0)
            return;
        // The trimmed text is what gets searched. The buffer is emptied before the search, and the
        // finally in SearchCoreAsync empties it again.
        SearchQuery = _wedgeBuffer.ToString().Trim();
        _wedgeBuffer.Clear();
        await SearchCoreAsync(SearchQuery);
    }

    private async Task SearchCoreAsync(string query)
    {
        // Латиница из ШК при русской раскладке приводится обратно ([СВЛ] → [CDK]).
        var normalized = OrderQueryNormalizer.Normalize(query);
        // A query that normalizes to nothing returns before ErrorMessage is cleared, so an earlier
        // error stays on screen.
        if (normalized.OrderNumber.Length == 0)
            return;

        ErrorMessage = null;
        IsSearching = true;
        try
        {
            var order = await _orderService.FindByQueryAsync(normalized.OrderNumber);
            if (order is null)
            {
                ErrorMessage = $"Заказ «{normalized.OriginalQuery}» не найден.";
                return;
            }

            // The field is cleared only when an order is found. A failed search keeps the text for
            // editing.
            SearchQuery = string.Empty;
            // This must come before RefreshCurrentView, which builds the order card from the
            // stored order. Without it, the OrderCard page gets no view model.
            _shell.SetCurrentOrder(order);
            _navigation.NavigateTo(NavigationPage.OrderCard, NavigationPage.Scan);
            _shell.RefreshCurrentView();
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessage = "Сессия ЭК5 истекла — восстанавливаем…";
            // The raw query is queued, not the normalized one. The retry goes back through
            // SearchCoreAsync and is normalized again.
            _sessionRecovery.RequestRecovery(new SessionPendingOperation.ScanOrder(query));
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "Scan search");
            ErrorMessage = "Не удалось найти заказ: " + ex.Message;
        }
        finally
        {
            IsSearching = false;
            ClearWedgeBuffer();
        }
    }
}
