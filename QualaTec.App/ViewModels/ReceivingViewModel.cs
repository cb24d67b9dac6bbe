/*
 * Drives a two-step receiving flow from either the scan field or a keyboard-wedge scanner. A
 * scanned code is trimmed, classified, and dispatched to one of three actions: accept a cargo
 * place, accept a single-place order, or register a shelf. Accepting a cargo place or order stores
 * a reference and sets AwaitingShelf, so a following shelf scan is registered against it. A
 * successful shelf scan, ClearScan, or an unexpected exception returns the flow to the idle
 * prompt. Wedge characters collect in _wedgeBuffer and are mirrored into ScanQuery, and
 * CommitWedgeInputAsync passes them to ProcessScanAsync; IsBusy blocks new commits while a scan is
 * running.
 */
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.App.ViewModels;

/// <summary>
/// ViewModel экрана «Приём товара» — кассовый режим, подготовка под сканер.
/// </summary>
public partial class ReceivingViewModel : ObservableObject, IBarcodeWedgeInput
{
    private readonly IOrderService _orderService;
    private readonly IReceivingService _receivingService;

    [ObservableProperty]
    private string _scanQuery = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _successMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProcessScanCommand), nameof(ClearScanCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isScanFieldFocused;

    [ObservableProperty]
    private bool _awaitingShelf;

    /// <summary>
    /// Holds either "[ITM]" plus a cargo place id or a single-place order number. It is set
    /// together with AwaitingShelf and cleared together with it in ResetToIdlePrompt.
    /// </summary>
    private string? _acceptedReference;

    private const string DefaultPrompt =
        "Считайте ШК грузоместа [ITM]… или номер заказа ([CDK] / цифры). Приоритет — по грузоместу.";

    private const string ShelfPrompt = "Можно считать полку хранения (например 1-010101) или следующий ШК грузоместа/заказа.";

    [ObservableProperty]
    private string _promptMessage = DefaultPrompt;

    /// <summary>
    /// Collects wedge keystrokes and is the source of ScanQuery during wedge input.
    /// </summary>
    private readonly StringBuilder _wedgeBuffer = new();

    public ReceivingViewModel(IOrderService orderService, IReceivingService receivingService)
    {
        _orderService = orderService;
        _receivingService = receivingService;
    }

    /// <summary>
    /// Both commands read ScanQuery in CanExecute, so they must re-evaluate. While the field has
    /// focus, typed text replaces the buffer, which keeps the buffer and the field identical
    /// whichever way input arrives.
    /// </summary>
    partial void OnScanQueryChanged(string value)
    {
        ClearScanCommand.NotifyCanExecuteChanged();
        ProcessScanCommand.NotifyCanExecuteChanged();
        if (IsScanFieldFocused)
        {
            _wedgeBuffer.Clear();
            _wedgeBuffer.Append(value);
        }
    }

    /// <summary>
    /// ProcessButtonText is computed from IsBusy, so its change notification has to be raised by
    /// hand.
    /// </summary>
    partial void OnIsBusyChanged(bool value) =>
        OnPropertyChanged(nameof(ProcessButtonText));

    /// <summary>
    /// Clearing stays enabled with an empty field while a shelf is awaited, which lets the user
    /// drop the pending shelf step.
    /// </summary>
    private bool CanClearScan() => !string.IsNullOrWhiteSpace(ScanQuery) || AwaitingShelf;

    [RelayCommand(CanExecute = nameof(CanClearScan))]
    private void ClearScan()
    {
        ScanQuery = string.Empty;
        ClearWedgeBuffer();
        ErrorMessage = null;
        SuccessMessage = null;
        ResetToIdlePrompt();
    }

    private bool CanProcessScan() => !IsBusy && !string.IsNullOrWhiteSpace(ScanQuery);

    [RelayCommand(CanExecute = nameof(CanProcessScan))]
    private async Task ProcessScanAsync()
    {
        ErrorMessage = null;
        SuccessMessage = null;

        // Whitespace-only text returns here, before IsBusy is set and before the finally block, so
        // the field is left untouched.
        var barcode = ScanQuery.Trim();
        if (string.IsNullOrEmpty(barcode))
            return;

        IsBusy = true;
        try
        {
            var classified = ReceivingBarcodeClassifier.Classify(barcode);
            await HandleClassifiedAsync(classified);
        }
        catch (OperationCanceledException)
        {
            // Unlike other exceptions, cancellation does not reset to idle, so a pending shelf
            // step survives.
            ErrorMessage = "Операция отменена.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            ResetToIdlePrompt();
        }
        finally
        {
            // Runs on success and failure alike, so every processed scan leaves an empty field.
            // The clear command is notified because AwaitingShelf may have changed.
            IsBusy = false;
            ScanQuery = string.Empty;
            ClearWedgeBuffer();
            ClearScanCommand.NotifyCanExecuteChanged();
        }
    }

    public string ProcessButtonText =>
        IsBusy ? "Ждём…" : "Принять";

    public bool HasWedgeInput => _wedgeBuffer.Length > 0;

    /// <summary>БТ-клавиатура: печатные символы без изменения фокуса.</summary>
    public void AppendWedgeInput(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;

        _wedgeBuffer.Append(text);
        ScanQuery = _wedgeBuffer.ToString();
    }

    public void AppendWedgeChar(char ch) => AppendWedgeInput(ch.ToString());

    public void RemoveLastWedgeChar()
    {
        if (_wedgeBuffer.Length == 0)
            return;

        // Shortening Length drops the final character, for example "ITM12" becomes "ITM1".
        _wedgeBuffer.Length--;
        ScanQuery = _wedgeBuffer.ToString();
    }

    public void ClearWedgeBuffer() => _wedgeBuffer.Clear();

    public async Task CommitWedgeInputAsync()
    {
        // While a scan is still in the service, the next one waits like the disabled «Принять».
        if (_wedgeBuffer.Length == 0 || IsBusy)
            return;

        // Setting ScanQuery may refill the buffer through OnScanQueryChanged when the field has
        // focus, so the buffer is cleared afterwards.
        ScanQuery = _wedgeBuffer.ToString().Trim();
        _wedgeBuffer.Clear();
        await ProcessScanAsync();
    }

    private async Task HandleClassifiedAsync(ReceivingBarcodeClassifyResult classified)
    {
        switch (classified.Kind)
        {
            case ReceivingBarcodeKind.Shelf:
                await HandleShelfAsync(classified.Value);
                break;
            case ReceivingBarcodeKind.CargoPlace:
                await AcceptCargoPlaceAsync(classified.Value);
                break;
            case ReceivingBarcodeKind.Order:
                await HandleOrderAsync(classified.Value);
                break;
            default:
                // The shelf state is kept, so a misread does not cancel a pending shelf step.
                ErrorMessage = "Неизвестный ШК. Нужен грузоместо [ITM]…, номер заказа или полка вида 1-010101.";
                if (!AwaitingShelf)
                    PromptMessage = DefaultPrompt;
                break;
        }
    }

    private async Task HandleShelfAsync(string shelfCode)
    {
        // A shelf is only valid after an accepted cargo place or order. Only the prompt is reset
        // here; AwaitingShelf is left as it is.
        if (!AwaitingShelf || string.IsNullOrWhiteSpace(_acceptedReference))
        {
            ErrorMessage = "Сначала считайте грузоместо или одноместный заказ, затем полку.";
            PromptMessage = DefaultPrompt;
            return;
        }

        await _receivingService
            .RegisterOnShelfAsync(_acceptedReference, shelfCode, CancellationToken.None);

        SuccessMessage =
            $"Полка {shelfCode}: скан принят для {_acceptedReference} (отмечено в ЭК5).";
        // Returning to idle means a second shelf scan is rejected until something new is accepted.
        ResetToIdlePrompt();
    }

    private async Task AcceptCargoPlaceAsync(string cargoPlaceId)
    {
        await _receivingService.AcceptCargoPlaceAsync(cargoPlaceId, CancellationToken.None);

        // Id "123" becomes "[ITM]123", and that string is what RegisterOnShelfAsync later
        // receives. A new acceptance while a shelf is awaited replaces the earlier reference.
        _acceptedReference = "[ITM]" + cargoPlaceId;
        AwaitingShelf = true;
        SuccessMessage = $"Грузоместо {_acceptedReference}: скан принят (отмечено в ЭК5).";
        PromptMessage = ShelfPrompt;
        ClearScanCommand.NotifyCanExecuteChanged();
    }

    private async Task HandleOrderAsync(string orderNumber)
    {
        var found = await _orderService.FindByQueryAsync(orderNumber, CancellationToken.None);
        if (found is null)
        {
            ErrorMessage = $"Заказ {orderNumber} не найден.";
            if (!AwaitingShelf)
                PromptMessage = DefaultPrompt;
            return;
        }

        // Falls back to the search result when no details are returned.
        var details = await _orderService.LoadDetailsAsync(found.OrderNumber, CancellationToken.None) ?? found;
        // A zero or negative count is treated as one place. For example, a count of 0 is accepted
        // as single-place, while a count of 3 is rejected below.
        var places = details.PlacesCount > 0 ? details.PlacesCount : 1;

        if (places > 1)
        {
            ErrorMessage = $"Заказ {details.OrderNumber} многоместный ({places} мест). Считайте ШК каждого грузоместа [ITM]…";
            if (!AwaitingShelf)
                PromptMessage = DefaultPrompt;
            return;
        }

        await _receivingService.AcceptSinglePlaceOrderAsync(details.OrderNumber, CancellationToken.None);

        _acceptedReference = details.OrderNumber;
        AwaitingShelf = true;
        SuccessMessage = $"Заказ {details.OrderNumber}: скан принят, одноместный (отмечено в ЭК5).";
        PromptMessage = ShelfPrompt;
        ClearScanCommand.NotifyCanExecuteChanged();
    }

    private void ResetToIdlePrompt()
    {
        // CanClearScan depends on AwaitingShelf, so the clear command is re-evaluated after the
        // reset.
        AwaitingShelf = false;
        _acceptedReference = null;
        PromptMessage = DefaultPrompt;
        ClearScanCommand.NotifyCanExecuteChanged();
    }
}
