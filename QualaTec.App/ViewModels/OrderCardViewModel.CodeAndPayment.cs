/*
 * Runs two flows of the order issue card: confirming the receiver by a code and taking desk
 * payment through a step wizard. LoadIssueOptionsAsync asks the code service whether the
 * "RECEIVER" can confirm by code and keeps the first contact that has a phone, which the send and
 * verify commands then use. The payment wizard moves from SelectMethod to CashAmount or
 * TerminalConfirm, then Processing, then Success or Failed. PayAsync owns a cancellation source
 * that ResetPaymentWizardState also cancels, and after a printed receipt it rereads the payment
 * status from the server. If RefreshFittingPresenceAsync marked a pending cash-on-delivery
 * payment, a confirmed payment removes the order from fitting and leaves the card.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Cashbox;
using QualaTec.App.Services;
using QualaTec.Core.Orders;

namespace QualaTec.App.ViewModels;

/// <summary>Экран карточки заказа выдачи. / Issue order card screen state.</summary>
public partial class OrderCardViewModel : ObservableObject
{
    /// <summary>Проверить код ЕК5 при открытии карточки. / Check EK5 code when the card opens.</summary>
    private async Task LoadIssueOptionsAsync()
    {
        // Returns before the loading flag is set, so the code options keep whatever values they
        // had before.
        if (Order is null || !MeetsBaseIssueRules)
        {
            return;
        }

        // The loading flag is cleared in finally, which also runs after the early return for an
        // already verified code.
        IsIssueOptionsLoading = true;
        UpdateManagerNotices();

        try
        {
            // The result may be null, which is why the next lines use ?. and compare with true.
            _confirmInfo = await _torrirelCodeService.GetContactsToConfirmByCodeAsync(
                Order.OrderNumber,
                "RECEIVER");

            _issueMethod = IssueMethodClassifier.Classify(_confirmInfo);
            // The first contact with a non-blank phone is kept; with none it stays null, and
            // SendCodeAsync then does nothing.
            _selectedContact = _confirmInfo?.Contacts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.PhoneNumber));
            CanIssueByCode = _confirmInfo?.CanConfirmByCode == true;

            if (CanIssueByCode)
            {
                var activation = await _torrirelCodeService.CheckCodeActivationAsync(
                    Order.OrderNumber,
                    "RECEIVER");
                // An already verified code skips the resend check. The return still passes through
                // finally, so the notices are refreshed.
                if (activation?.IsVerified == true)
                {
                    IsCodeVerified = true;
                    CodeVerificationMessage = "Код уже подтверждён";
                    return;
                }

                // The resend timer is checked only when confirmation by code is possible.
                await RefreshResendAvailabilityAsync();
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Session expiry only requests recovery and leaves the code flags as they were set
            // before the exception.
            _sessionRecovery.RequestRecovery();
        }
        catch
        {
            // Any other failure falls back to no code issue and the passport method rather than
            // surfacing an error on the card.
            CanIssueByCode = false;
            _issueMethod = IssueMethod.Passport;
        }
        finally
        {
            IsIssueOptionsLoading = false;
            NotifyIssueFlowChanged();
            UpdateManagerNotices();
        }
    }

    /// <summary>Проверить, выбран ли заказ на примерку. / Check whether the order is on fitting panel.</summary>
    private async Task RefreshFittingPresenceAsync()
    {
        if (Order is null)
        {
            _isOnFitting = false;
            OnPropertyChanged(nameof(ShowRemoveFromFitting));
            OnPropertyChanged(nameof(ShowCloseCard));
            return;
        }

        try
        {
            var items = await _fittingOrderService.GetAllAsync();
            // Order numbers are compared ignoring case, so "ab12" matches "AB12".
            var row = items.FirstOrDefault(x =>
                x.OrderNumber.Equals(Order.OrderNumber, StringComparison.OrdinalIgnoreCase));
            _isOnFitting = row is not null;
            // This is the only place that sets the cash-on-delivery flag. A row of another kind
            // does not clear it; it is cleared only after a successful removal in
            // TryLeaveAfterCodDeskPaymentAsync.
            if (row is not null && row.FittingKind == FittingOrderKind.CodPaymentPending)
            {
                _codDeskPaymentPending = true;
            }
        }
        catch
        {
            // A failed lookup counts as not on fitting, and the cash-on-delivery flag is left
            // unchanged.
            _isOnFitting = false;
        }

        OnPropertyChanged(nameof(ShowRemoveFromFitting));
        OnPropertyChanged(nameof(ShowCloseCard));
    }

    /// <summary>Запустить мастер оплаты. / Start the payment wizard.</summary>
    private async Task PayAsync(decimal amount, PaymentDraftChannel channel = PaymentDraftChannel.Cash)
    {
        // With no order or a non-positive amount nothing happens. For example, a retry when
        // PaymentAmountDue is 0 returns here without entering Processing.
        if (Order is null || amount <= 0)
        {
            return;
        }

        // Any earlier run is cancelled before the source is replaced, so only the newest token is
        // live. ResetPaymentWizardState cancels the same field, which ends an in-flight payment in
        // the OperationCanceledException branch.
        CancelPaymentWizardToken();
        _paymentWizardCts = new CancellationTokenSource();
        var token = _paymentWizardCts.Token;
        var channelLabel = channel == PaymentDraftChannel.CardPos ? "terminal" : "cash";
        // Remembered so that RetryCashPaymentAsync repeats the payment on the same channel.
        _lastPaymentChannel = channel;

        IsPaying = true;
        PaymentWizardPhase = PaymentWizardPhase.Processing;
        PaymentWizardStatusMessage = channel == PaymentDraftChannel.CardPos
            ? PaymentWizard.DefaultTerminalProcessingMessage
            : PaymentWizard.DefaultProcessingMessage;
        PaymentWizardInstruction = null;
        NotifyPaymentWizardChanged();

        AppLog.Info($"Payment| wizard {channelLabel} pay start order={Order.OrderNumber} amount={amount}");

        try
        {
            await _shell.RefreshCashierShiftAsync();

            // Progress<T> captures the current synchronization context, so messages reported by
            // the payment service are applied on the UI thread.
            var progress = new Progress<PaymentDraftProgress>(p =>
                PaymentWizardStatusMessage = p.Message);

            var request = new PaymentDraftRequest
            {
                OrderNumber = Order.OrderNumber,
                Amount = amount,
                ConsigneeHint = CanCollectSenderPayment
                    ? Order.SenderMasked ?? Order.RecipientMasked
                    : Order.RecipientMasked,
                OperationKind = _requiresHandOverBeforeDeskPayment
                    ? PaymentDraftOperationKind.GoodsPayment
                    : PaymentDraftOperationKind.TransportationFee
            };

            // The same request and token go to either the card terminal or the cash receipt path;
            // only the channel decides which.
            var result = channel == PaymentDraftChannel.CardPos
                ? await _paymentDraftService.PayCardPosAsync(request, progress, token)
                : await _paymentDraftService.PayCashAsync(request, progress, token);

            if (result.Success)
            {
                PaymentWizardPhase = PaymentWizardPhase.Success;
                PaymentWizardStatusMessage = result.Message ?? "Оплата принята";
                AppLog.Info(
                    $"Payment| wizard {channelLabel} pay ok order={Order.OrderNumber} draftId={result.PaymentDraftId ?? "(null)"}");
                // Who pays decides which server check runs: the sender's debt when
                // CanCollectSenderPayment is true, otherwise the order's payment info. Both checks
                // get the token and return true only for Paid.
                var serverConfirmed = CanCollectSenderPayment
                    ? await RefreshPaymentDebtAfterPaymentAsync(token)
                    : await RefreshPaymentInfoAfterPaymentAsync(token);

                if (serverConfirmed)
                {
                    IsPaymentWizardOpen = false;
                    PaymentWizardStatusMessage = "Оплата подтверждена сервером";
                    UpdateManagerNotices();

                    // Returning here leaves the card; finally still clears IsPaying.
                    if (await TryLeaveAfterCodDeskPaymentAsync())
                    {
                        return;
                    }
                }
                else
                {
                    // The receipt was printed but the server has not confirmed yet, so the wizard
                    // stays open in the Success phase for a retry.
                    PaymentWizardStatusMessage =
                        "Чек пробит. Нажмите «Продолжить» — обновим статус оплаты на сервере.";
                }
            }
            else
            {
                // The server message is preferred; the fixed text is used only when ErrorMessage
                // is null.
                var message = result.ErrorMessage ?? "Не удалось принять оплату";
                PaymentWizardPhase = PaymentWizardPhase.Failed;
                PaymentWizardStatusMessage = message;
                AppLog.Warning(
                    $"Payment| wizard {channelLabel} pay failed order={Order.OrderNumber} error={message}");
                TorrirelDialog.ShowError(
                    Application.Current.MainWindow,
                    "Касса",
                    message,
                    "Закрыть");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation puts the wizard back on the step for its channel with the same amount,
            // so the operator can confirm again: card goes to TerminalConfirm and cash goes to
            // CashAmount.
            AppLog.Info($"Payment| wizard {channelLabel} pay cancelled order={Order.OrderNumber}");
            if (channel == PaymentDraftChannel.CardPos)
            {
                PaymentWizardPhase = PaymentWizardPhase.TerminalConfirm;
                PaymentWizardInstruction = PaymentWizard.GetTerminalConfirmInstruction(amount);
            }
            else
            {
                PaymentWizardPhase = PaymentWizardPhase.CashAmount;
                PaymentWizardInstruction = PaymentWizard.GetCashAmountInstruction(amount, false);
            }

            PaymentWizardStatusMessage = "Оплата отменена";
        }
        catch (UnauthorizedAccessException)
        {
            // This catch comes before the general Exception catch, so an expired session shows its
            // own dialog and requests recovery instead of the generic error.
            PaymentWizardPhase = PaymentWizardPhase.Failed;
            PaymentWizardStatusMessage = "Сессия истекла";
            TorrirelDialog.ShowError(
                Application.Current.MainWindow,
                "Касса",
                "Сессия истекла. Войдите снова.",
                "Закрыть");
            _sessionRecovery.RequestRecovery();
        }
        catch (Exception ex)
        {
            PaymentWizardPhase = PaymentWizardPhase.Failed;
            PaymentWizardStatusMessage = ex.Message;
            AppLog.Warning($"Payment| wizard {channelLabel} pay exception order={Order.OrderNumber}: {ex.Message}");
            TorrirelDialog.ShowError(
                Application.Current.MainWindow,
                "Касса",
                string.IsNullOrWhiteSpace(ex.Message) ? "Не удалось принять оплату" : ex.Message,
                "Закрыть");
        }
        finally
        {
            // Runs on every path, so the wizard commands that require !IsPaying become available
            // again.
            IsPaying = false;
            NotifyPaymentWizardChanged();
        }
    }

    /// <summary>Проверить код, который назвал получатель (/verify_code).</summary>
    [RelayCommand(CanExecute = nameof(CanVerifyCode))]
    private async Task VerifyCodeAsync()
    {
        if (Order is null)
        {
            return;
        }

        IsVerifyingCode = true;
        try
        {
            // The code is trimmed, so spaces typed around it do not fail the check.
            var result = await _torrirelCodeService.VerifyCodeAsync(Order.OrderNumber, VerificationCode.Trim(), "RECEIVER");
            IsCodeVerified = result.IsValid;
            // A valid code shows fixed text; an invalid one shows the server's message, or
            // "Неверный код" when there is none.
            CodeVerificationMessage = result.IsValid ? "Код подтверждён" : result.ErrorMessage ?? "Неверный код";
        }
        catch (UnauthorizedAccessException)
        {
            _sessionRecovery.RequestRecovery();
        }
        catch (Exception ex)
        {
            CodeVerificationMessage = "Не удалось проверить код: " + ex.Message;
        }
        finally
        {
            IsVerifyingCode = false;
            UpdateManagerNotices();
        }
    }

    /// <summary>Отправить код получателю по SMS (/generate_code) на телефон из контактов заказа.</summary>
    [RelayCommand(CanExecute = nameof(CanSendCode))]
    private async Task SendCodeAsync()
    {
        // The pattern binds phone only when a contact with a non-null phone was chosen during
        // loading.
        if (Order is null || _selectedContact?.PhoneNumber is not { } phone)
        {
            return;
        }

        // Sending reuses the verifying flag as its busy indicator.
        IsVerifyingCode = true;
        try
        {
            var result = await _torrirelCodeService.GenerateCodeAsync(Order.OrderNumber, phone);
            if (result.Success)
            {
                CodeSendMessage = result.Message ?? $"Код отправлен на {PersonalDataMasking.MaskPhone(phone)}";
            }
            else
            {
                // A failed send writes to the verification message, not the send message.
                CodeVerificationMessage = result.ErrorMessage ?? "Не удалось отправить код";
            }

            // Runs after both success and failure, so a new resend timeout is picked up and can
            // start a delayed recheck.
            await RefreshResendAvailabilityAsync();
        }
        catch (UnauthorizedAccessException)
        {
            _sessionRecovery.RequestRecovery();
        }
        catch (Exception ex)
        {
            CodeVerificationMessage = "Не удалось отправить код: " + ex.Message;
        }
        finally
        {
            IsVerifyingCode = false;
            UpdateManagerNotices();
        }
    }

    /// <summary>
    /// Можно ли отправить код ещё раз (/check_resend_code_timeout). Пока нельзя, проверка
    /// повторяется, когда истечёт таймаут.
    /// </summary>
    private async Task RefreshResendAvailabilityAsync()
    {
        if (Order is null)
        {
            return;
        }

        var info = await _torrirelCodeService.CheckResendTimeoutAsync(Order.OrderNumber, "RECEIVER");
        // A null response is treated as resend available.
        _canResendCode = info?.IsResendAvailable ?? true;
        OnPropertyChanged(nameof(CanSendCode));
        SendCodeCommand.NotifyCanExecuteChanged();
        // A recheck is scheduled only when resend is blocked and the server gave a positive wait.
        // For example, SecondsLeft 45 rechecks after 45 seconds, and each recheck can schedule the
        // next one until resend is allowed. SecondsLeft 0 schedules nothing.
        if (info is { IsResendAvailable: false, SecondsLeft: > 0 })
        {
            // The continuation runs on the captured UI context, so the property notification and
            // NotifyCanExecuteChanged happen on the UI thread.
            _ = Task.Delay(TimeSpan.FromSeconds(info.SecondsLeft)).ContinueWith(
                _ => RefreshResendAvailabilityAsync(),
                TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>Открыть мастер оплаты; закрытую кассовую смену сначала предлагается открыть.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenPaymentWizard))]
    private async Task OpenPaymentWizardAsync()
    {
        // The flag covers only the shift check and opening. Finally clears it even if opening
        // throws.
        _isEnsuringShiftForPayment = true;
        try
        {
            await _shell.RefreshCashierShiftAsync();
            if (_shell.CashierShiftState.Status != CashierShiftStatus.Open)
            {
                await _shell.OpenCashierShiftCommand.ExecuteAsync(null);
            }
        }
        finally
        {
            _isEnsuringShiftForPayment = false;
        }

        // The shift state is read again because the opening command may not have opened it.
        if (_shell.CashierShiftState.Status != CashierShiftStatus.Open)
        {
            StatusMessage = "Кассовая смена не открыта — оплату на стойке принять нельзя.";
            return;
        }

        // Earlier cash input is cleared, so CashChangeText starts empty.
        CashTenderedText = null;
        PaymentWizardStatusMessage = null;
        PaymentWizardInstruction = PaymentWizard.GetSelectMethodInstruction(PaymentAmountDue, CanCollectSenderPayment);
        PaymentWizardPhase = PaymentWizardPhase.SelectMethod;
        IsPaymentWizardOpen = true;
    }

    public bool ShowPaymentWizard => IsPaymentWizardOpen && Order is not null;

    public string PaymentWizardTitle => PaymentWizard.GetTitle(PaymentWizardPhase);

    public bool ShowPaymentWizardMethodChoice => ShowPaymentWizard && PaymentWizardPhase == PaymentWizardPhase.SelectMethod;

    public bool ShowPaymentWizardCashAmount => ShowPaymentWizard && PaymentWizardPhase == PaymentWizardPhase.CashAmount;

    public bool ShowPaymentWizardTerminalConfirm => ShowPaymentWizard && PaymentWizardPhase == PaymentWizardPhase.TerminalConfirm;

    public bool ShowPaymentWizardProcessing => ShowPaymentWizard && PaymentWizardPhase == PaymentWizardPhase.Processing;

    public bool ShowPaymentWizardSuccess => ShowPaymentWizard && PaymentWizardPhase == PaymentWizardPhase.Success;

    public bool ShowPaymentWizardFailed => ShowPaymentWizard && PaymentWizardPhase == PaymentWizardPhase.Failed;

    /// <summary>
    /// 0 when no order is loaded, which makes PayAsync return at once.
    /// </summary>
    public decimal PaymentAmountDue => Order?.AmountDue ?? 0m;

    public string PaymentAmountDueText => $"К оплате: {PaymentAmountDue:N2} ₽";

    /// <summary>Сдача появляется, когда введённая сумма не меньше суммы к оплате.</summary>
    public string? CashChangeText =>
        PaymentWizard.TryParseMoney(CashTenderedText, out var tendered)
        && PaymentWizard.TryCalculateChange(PaymentAmountDue, tendered, out var change)
            ? PaymentWizard.FormatChange(change)
            : null;

    public bool ShowCashChange => ShowPaymentWizardCashAmount && CashChangeText is not null;

    public string CashTenderedHint => PaymentWizard.GetCashAmountInstruction(PaymentAmountDue, CanCollectSenderPayment);

    public bool CanSelectCashMethod =>
        ShowPaymentWizardMethodChoice && !IsPaying && PaymentWizard.IsMethodAvailable(PaymentMethodChoice.Cash);

    public bool CanSelectTerminalMethod =>
        ShowPaymentWizardMethodChoice && !IsPaying && PaymentWizard.IsMethodAvailable(PaymentMethodChoice.Terminal);

    private bool CanClosePaymentWizard => ShowPaymentWizardSuccess && !IsPaying;

    private bool CanRetryCashPayment => ShowPaymentWizardFailed && !IsPaying;

    /// <summary>Наличные: поле суммы заполнено суммой к оплате.</summary>
    [RelayCommand(CanExecute = nameof(CanSelectCashMethod))]
    private void SelectCashPaymentMethod()
    {
        // The invariant culture with "0.##" pre-fills the field with the amount due. For example,
        // 1250.50 becomes "1250.5" and 1200 becomes "1200".
        CashTenderedText = PaymentAmountDue.ToString("0.##", CultureInfo.InvariantCulture);
        PaymentWizardInstruction = PaymentWizard.GetCashAmountInstruction(PaymentAmountDue, CanCollectSenderPayment);
        PaymentWizardPhase = PaymentWizardPhase.CashAmount;
    }

    [RelayCommand(CanExecute = nameof(CanSelectTerminalMethod))]
    private void SelectTerminalPaymentMethod()
    {
        PaymentWizardInstruction = PaymentWizard.GetTerminalConfirmInstruction(PaymentAmountDue);
        PaymentWizardPhase = PaymentWizardPhase.TerminalConfirm;
    }

    /// <summary>Пробить наличный чек после подтверждения суммы и сдачи.</summary>
    [RelayCommand(CanExecute = nameof(CanPunchCashReceipt))]
    private async Task PunchCashReceiptAsync()
    {
        // The parse and change results are not checked here; they only feed the confirmation text.
        // The amount charged below is always PaymentAmountDue, not the tendered sum.
        PaymentWizard.TryParseMoney(CashTenderedText, out var tendered);
        PaymentWizard.TryCalculateChange(PaymentAmountDue, tendered, out var change);
        if (TorrirelDialog.Confirm(
                Application.Current.MainWindow,
                "Касса",
                PaymentWizard.BuildPunchConfirmMessage(PaymentAmountDue, tendered, change),
                "Пробить чек",
                "Отмена"))
        {
            await PayAsync(PaymentAmountDue, PaymentDraftChannel.Cash);
        }
    }

    [RelayCommand(CanExecute = nameof(CanPunchTerminalPayment))]
    private async Task PunchTerminalPaymentAsync()
    {
        if (TorrirelDialog.Confirm(
                Application.Current.MainWindow,
                "Касса",
                PaymentWizard.BuildTerminalConfirmMessage(PaymentAmountDue),
                "Принять картой",
                "Отмена"))
        {
            await PayAsync(PaymentAmountDue, PaymentDraftChannel.CardPos);
        }
    }

    /// <summary>Повторить неудавшуюся оплату тем же способом.</summary>
    [RelayCommand(CanExecute = nameof(CanRetryCashPayment))]
    private Task RetryCashPaymentAsync() => PayAsync(PaymentAmountDue, _lastPaymentChannel);

    /// <summary>
    /// Resetting also cancels the token, so a payment in progress stops.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelPaymentWizard))]
    private void CancelPaymentWizard() => ResetPaymentWizardState();

    [RelayCommand(CanExecute = nameof(CanPaymentWizardBack))]
    private void PaymentWizardBack()
    {
        // Going back does not clear CashTenderedText; choosing cash again overwrites it.
        PaymentWizardInstruction = PaymentWizard.GetSelectMethodInstruction(PaymentAmountDue, CanCollectSenderPayment);
        PaymentWizardPhase = PaymentWizardPhase.SelectMethod;
    }

    /// <summary>«Продолжить» после пробитого чека: закрыть мастер и перечитать оплату на сервере.</summary>
    [RelayCommand(CanExecute = nameof(CanClosePaymentWizard))]
    private async Task ClosePaymentWizardAsync()
    {
        // The reset runs first, so the token is cancelled and the wizard hidden before the payment
        // is reread with the "wizard_close" reason.
        ResetPaymentWizardState();
        await ReloadPaymentAsync("wizard_close");
    }

    private void ResetPaymentWizardState()
    {
        // The token is cancelled before the state is cleared, so a running PayAsync stops instead
        // of writing into a wizard that was reset.
        CancelPaymentWizardToken();
        IsPaymentWizardOpen = false;
        PaymentWizardPhase = PaymentWizardPhase.SelectMethod;
        PaymentWizardStatusMessage = null;
        PaymentWizardInstruction = null;
        CashTenderedText = null;
        NotifyPaymentWizardChanged();
    }

    private void CancelPaymentWizardToken()
    {
        _paymentWizardCts?.Cancel();
        _paymentWizardCts = null;
    }

    /// <summary>true — ЭК5 уже видит заказ оплаченным.</summary>
    private async Task<bool> RefreshPaymentInfoAfterPaymentAsync(CancellationToken token)
    {
        // Order! relies on PayAsync having checked Order before the payment.
        var result = await _paymentInfoService.GetAsync(Order!.OrderNumber, null, token);
        ApplyPaymentInfo(result);
        // Any status other than Paid keeps the wizard open in the Success phase with the retry
        // message.
        return result.Status == PaymentInfoStatus.Paid;
    }

    /// <summary>true — долга отправителя больше нет.</summary>
    private async Task<bool> RefreshPaymentDebtAfterPaymentAsync(CancellationToken token)
    {
        var result = await _paymentDebtService.GetAsync(Order!.OrderNumber, token);
        ApplyPaymentDebt(result);
        return result.Status == PaymentInfoStatus.Paid;
    }

    /// <summary>
    /// Наложенный платёж после вручения принят: заказ снимается с примерки и карточка закрывается.
    /// </summary>
    private async Task<bool> TryLeaveAfterCodDeskPaymentAsync()
    {
        // Returning false keeps the card open, and PayAsync ends normally.
        if (!_codDeskPaymentPending || Order is null)
        {
            return false;
        }

        try
        {
            await _fittingOrderService.RemoveAsync(Order.OrderNumber, allowPendingCodPayment: true);
        }
        catch (Exception ex)
        {
            // On failure the pending flag stays set, and false keeps the card open so this message
            // is seen.
            StatusMessage = "Не удалось убрать заказ с примерки: " + ex.Message;
            return false;
        }

        // The flag is cleared only after a successful removal. The sidebar's fitting list is
        // refreshed before the card is left.
        _codDeskPaymentPending = false;
        await _sidebar.RefreshFittingOrdersAsync();
        AppLog.Info($"Payment| cod desk payment done order={Order.OrderNumber}, card closed");
        LeaveCard();
        return true;
    }
}
