using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Kiosk;
using QualaTec.Core.Orders;

namespace QualaTec.App.ViewModels;

/// <summary>
/// Стойка самообслуживания: клиент вводит номер заказа, подтверждает код из приложения TORRIREL,
/// получает заказ («Получил») или зовёт менеджера. Работает под сессией сотрудника ПВЗ.
/// </summary>
public partial class KioskViewModel(
    IOrderService orderService,
    ITorrirelCodeService torrirelCodeService,
    IIssueService issueService,
    IEk5AuthService auth,
    ISessionRecoveryService sessionRecovery) : ObservableObject
{
    /// <summary>
    /// Caps the keypad input for both the order number and the code, for example at most 20 digits
    /// each. Scanner characters go through _wedgeBuffer instead.
    /// </summary>
    private const int MaxDigits = 20;
    private readonly StringBuilder _wedgeBuffer = new();
    /// <summary>
    /// Token for the pending return to the welcome screen. It is replaced on every step change.
    /// </summary>
    private CancellationTokenSource? _idleTimer;

    [ObservableProperty]
    private KioskStep _step = KioskStep.Welcome;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    private string _searchText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCodeCommand))]
    private string _verificationCode = string.Empty;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private OrderSummary? _order;

    public string PickupHint => KioskConstants.PickupHint;

    public string WaitingForManagerHint => KioskConstants.WaitingForManagerHint;

    public void AppendSearchDigit(string digit)
    {
        // Once 20 digits are reached, further taps are dropped without a message.
        if (SearchText.Length < MaxDigits)
            SearchText += digit;
    }

    public void BackspaceSearchDigit()
    {
        if (SearchText.Length > 0)
            SearchText = SearchText[..^1];
    }

    public void AppendVerificationDigit(string digit)
    {
        if (VerificationCode.Length < MaxDigits)
            VerificationCode += digit;
    }

    public void BackspaceVerificationDigit()
    {
        if (VerificationCode.Length > 0)
            VerificationCode = VerificationCode[..^1];
    }

    /// <summary>Символ сканера (ШК заказа «[CDK]…» из приложения) на шаге приветствия.</summary>
    public void AppendWedgeChar(char ch)
    {
        // On any other step the character is discarded, so a scan during code entry cannot
        // overwrite the order number.
        if (Step == KioskStep.Welcome)
            _wedgeBuffer.Append(ch);
    }

    /// <summary>Enter сканера: буфер уходит в поиск, как набранный номер.</summary>
    public async Task CommitWedgeInputAsync()
    {
        if (_wedgeBuffer.Length == 0)
            return;

        // SearchText must be set before the search runs, because SearchAsync reads it. Calling
        // SearchAsync directly bypasses CanSearch.
        SearchText = _wedgeBuffer.ToString();
        _wedgeBuffer.Clear();
        await SearchAsync();
    }

    public void ClearWedgeBuffer() => _wedgeBuffer.Clear();

    private bool CanSearch() => Step == KioskStep.Welcome && !string.IsNullOrWhiteSpace(SearchText);

    /// <summary>
    /// Заказ этого ПВЗ, оплаченный, без особых условий и с выдачей по коду — код уходит в приложение
    /// получателя; иначе — подсказка позвать менеджера.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        // Leaving Welcome makes CanSearch false, and OnStepChanged re-queries the command, so a
        // second tap cannot start a parallel search.
        Step = KioskStep.Loading;
        Message = null;
        try
        {
            var order = await orderService.FindByQueryAsync(SearchText);
            if (order is null)
            {
                Step = KioskStep.Welcome;
                Message = $"Заказ {SearchText} не найден. Проверьте номер.";
                return;
            }

            Order = order;
            // The profile may be null; the block rule then receives a null office code.
            var profile = await auth.GetCurrentUserProfileAsync();
            // The checks run in a fixed order: block reason, amount due, special handling, then
            // code contacts. The first one that fails sets the message and the Blocked step.
            if (OrderIssueRules.GetBlockReason(order, profile?.OfficeCode) is { } reason)
            {
                Block($"{reason}. Нажмите «Позвать менеджера».");
                return;
            }

            if (order.AmountDue > 0)
            {
                Block(KioskConstants.PaymentHint);
                return;
            }

            if (order.HandlingFeatures?.HasAny == true)
            {
                Block(KioskConstants.SpecialHandlingHint);
                return;
            }

            var contacts = await torrirelCodeService.GetContactsToConfirmByCodeAsync(order.OrderNumber);
            // Takes the first non-blank phone across all contacts.
            var phone = contacts?.Contacts.Select(x => x.PhoneNumber).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (contacts?.CanConfirmByCode != true || phone is null)
            {
                Block(KioskConstants.NoAppHint);
                return;
            }

            // Code entry is shown whether or not sending succeeded; Message carries either the
            // success text or the error.
            var sent = await torrirelCodeService.GenerateCodeAsync(order.OrderNumber, phone);
            VerificationCode = string.Empty;
            Message = sent.Success ? sent.Message : sent.ErrorMessage;
            Step = KioskStep.CodeEntry;
        }
        catch (Exception ex)
        {
            Fail("Не удалось найти заказ", ex);
        }
    }

    private bool CanVerifyCode() => Step == KioskStep.CodeEntry && VerificationCode.Length > 0;

    [RelayCommand(CanExecute = nameof(CanVerifyCode))]
    private async Task VerifyCodeAsync()
    {
        if (Order is null)
            return;

        try
        {
            var result = await torrirelCodeService.VerifyCodeAsync(Order.OrderNumber, VerificationCode);
            if (!result.IsValid)
            {
                // A wrong code clears the field for retyping, and the step stays CodeEntry.
                VerificationCode = string.Empty;
                Message = result.ErrorMessage ?? "Введён неверный код";
                return;
            }

            Message = null;
            // The step moves on only after a valid code; the order itself is issued later, by
            // ConfirmPickupAsync.
            Step = KioskStep.WaitingForPickup;
        }
        catch (Exception ex)
        {
            Fail("Не удалось проверить код", ex);
        }
    }

    /// <summary>«Получил»: заказ выдаётся в ЭК5.</summary>
    [RelayCommand]
    private async Task ConfirmPickupAsync()
    {
        if (Order is null)
            return;

        try
        {
            var result = await issueService.IssueAsync(Order);
            if (result.Success)
            {
                Message = "Спасибо! Заказ выдан.";
                Step = KioskStep.Success;
            }
            else
            {
                Block(result.ErrorMessage ?? "Заказ не выдан. Нажмите «Позвать менеджера».");
            }
        }
        catch (Exception ex)
        {
            Fail("Заказ не выдан", ex);
        }
    }

    /// <summary>«Позвать менеджера».</summary>
    [RelayCommand]
    private void CallManager() => Block("Менеджер уже идёт к вам. Пожалуйста, подождите у стола выдачи.");

    /// <summary>«На главный экран».</summary>
    [RelayCommand]
    private void GoHome()
    {
        Order = null;
        SearchText = string.Empty;
        VerificationCode = string.Empty;
        Message = null;
        ClearWedgeBuffer();
        Step = KioskStep.Welcome;
    }

    private void Block(string message)
    {
        Message = message;
        Step = KioskStep.Blocked;
    }

    /// <summary>Ошибка шага; истёкшая сессия сотрудника — ещё и восстановление входа.</summary>
    private void Fail(string what, Exception ex)
    {
        if (ex is UnauthorizedAccessException)
            sessionRecovery.RequestRecovery();
        // Every failure ends on the Blocked step, which starts the idle timer back to the welcome
        // screen.
        Block($"{what}: {ex.Message}");
    }

    /// <summary>С информационных шагов стойка сама возвращается на витрину через <see cref="KioskConstants.IdleTimeoutMinutes"/>.</summary>
    partial void OnStepChanged(KioskStep value)
    {
        // Both command gates depend on Step, so they are re-queried on every step change.
        SearchCommand.NotifyCanExecuteChanged();
        VerifyCodeCommand.NotifyCanExecuteChanged();
        // Any step change cancels the pending return home, including the change that GoHome itself
        // makes.
        _idleTimer?.Cancel();
        if (value is not (KioskStep.Blocked or KioskStep.Success))
            return;

        // The field and the local get the same source, so a later step change cancels exactly this
        // delay.
        var timer = _idleTimer = new CancellationTokenSource();
        _ = ReturnHomeWhenIdleAsync(timer.Token);
    }

    private async Task ReturnHomeWhenIdleAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(KioskConstants.IdleTimeoutMinutes), ct);
            // The await resumes on the captured context, so GoHome updates the bound properties on
            // the same thread that started the delay.
            GoHome();
        }
        catch (OperationCanceledException)
        {
            // Another step was shown in the meantime.
        }
    }
}
