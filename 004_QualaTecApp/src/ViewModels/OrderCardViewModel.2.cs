using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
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
    private async Task EnsureTorrirelCodeVerificationAsync()
    {
        if (Order is null || !MeetsBaseIssueRules)
        {
            return;
        }

        IsIssueOptionsLoading = true;
        UpdateManagerNotices();

        try
        {
            // Contacts are requested for the "RECEIVER" side; the same side is used for the
            // activation check below.
            _confirmInfo = await _torrirelCodeService.GetContactsToConfirmByCodeAsync(
                Order.OrderNumber,
                "RECEIVER");

            _issueMethod = IssueMethodClassifier.Classify(_confirmInfo);
            // Only a contact with a non-blank phone is picked; stays null when the info is null or
            // no contact has a phone.
            _selectedContact = _confirmInfo?.Contacts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.PhoneNumber));
            CanIssueByCode = _confirmInfo?.CanConfirmByCode == true;

            if (CanIssueByCode)
            {
                var activation = await _torrirelCodeService.CheckCodeActivationAsync(
                    Order.OrderNumber,
                    "RECEIVER");
                // An already verified code ends the method here; the resend check is skipped, but
                // the finally block still clears loading and refreshes notices.
                if (activation?.IsVerified == true)
                {
                    IsCodeVerified = true;
                    CodeVerificationMessage = "Код уже подтверждён";
                    return;
                }

                await RefreshResendAvailabilityAsync();
            }
        }
        catch (UnauthorizedAccessException)
        {
            // An expired session only triggers recovery; the code and issue-method flags keep
            // whatever was set before the exception.
            _sessionRecovery.RequestRecovery();
        }
        catch
        {
            // Any other failure falls back to no code issue and an unknown method rather than
            // surfacing an error on the card.
            CanIssueByCode = false;
            _issueMethod = IssueMethod.Unknown;
        }
        finally
        {
            IsIssueOptionsLoading = false;
            NotifyIssueFlowChanged();
            UpdateManagerNotices();
        }
    }

    /// <summary>Проверить, выбран ли заказ на примерку. / Check whether the order is on fitting panel.</summary>
    private async Task EnsureOnFittingAsync()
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
            var row = items.FirstOrDefault(x =>
                x.OrderNumber.Equals(Order.OrderNumber, StringComparison.OrdinalIgnoreCase));
            _isOnFitting = row is not null;
            // Only sets the COD desk flag and never clears it, so a pending state from an earlier
            // check survives a later non-COD result.
            if (row is not null && row.FittingKind == FittingOrderKind.CodDesk)
            {
                _codDeskPaymentPending = true;
            }
        }
        catch
        {
            // A failed fitting lookup is treated as not on fitting; the visibility properties are
            // still raised below.
            _isOnFitting = false;
        }

        OnPropertyChanged(nameof(ShowRemoveFromFitting));
        OnPropertyChanged(nameof(ShowCloseCard));
    }

    /// <summary>Запустить мастер оплаты. / Start the payment wizard.</summary>
    private async Task PayAsync(decimal amount, PaymentDraftChannel channel = PaymentDraftChannel.Cash)
    {
        if (Order is null || amount <= 0)
        {
            return;
        }

        // Any wizard run still in progress is cancelled before a new token source replaces it, so
        // only the latest run can be cancelled from the wizard.
        CancelPaymentWizardToken();
        _paymentWizardCts = new CancellationTokenSource();
        var token = _paymentWizardCts.Token;
        var channelLabel = channel == PaymentDraftChannel.Terminal ? "terminal" : "cash";
        _lastPaymentChannel = channel;

        IsPaying = true;
        PaymentWizardPhase = PaymentWizardPhase.Token;
        PaymentWizardStatusMessage = channel == PaymentDraftChannel.Terminal
            ? PaymentWizard.DefaultTerminalProcessingMessage
            : PaymentWizard.DefaultProcessingMessage;
        PaymentWizardInstruction = null;
        NotifyPaymentWizardChanged();

        AppLog.Info($"Payment| wizard {channelLabel} pay start order={Order.OrderNumber} amount={amount}");

        try
        {
            // The cashier shift is refreshed before the draft is built so the payment runs against
            // the current shift.
            await _shell.RefreshCashierShiftAsync();

            // Progress is created here, on the calling thread, so service updates to the status
            // message are posted back to it.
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
                    ? PaymentDraftOperationKind.CodPayment
                    : PaymentDraftOperationKind.Standard
            };

            var result = channel == PaymentDraftChannel.Terminal
                ? await _paymentDraftService.PayCardPosAsync(request, progress, token)
                : await _paymentDraftService.PayCashAsync(request, progress, token);

            if (result.Success)
            {
                PaymentWizardPhase = PaymentWizardPhase.Done;
                PaymentWizardStatusMessage = result.Message ?? "Оплата принята";
                AppLog.Info(
                    $"Payment| wizard {channelLabel} pay ok order={Order.OrderNumber} draftId={result.PaymentDraftId ?? "(null)"}");
                // A successful receipt is not final until the server reflects it; sender payments
                // re-read the debt, others the payment info.
                var serverConfirmed = CanCollectSenderPayment
                    ? await RefreshPaymentDebtAfterPaymentAsync(token)
                    : await RefreshPaymentInfoAfterPaymentAsync(token);

                if (serverConfirmed)
                {
                    IsPaymentWizardOpen = false;
                    PaymentWizardStatusMessage = "Оплата подтверждена сервером";
                    UpdateManagerNotices();

                    // After server confirmation the card may close for a COD desk payment;
                    // returning still runs the finally block.
                    if (await TryLeaveAfterCodDeskPaymentAsync())
                    {
                        return;
                    }
                }
                else
                {
                    // The receipt was printed but the server has not confirmed yet, so the wizard
                    // stays open in the Done phase for a retry.
                    PaymentWizardStatusMessage =
                        "Чек пробит. Нажмите «Продолжить» — обновим статус оплаты на сервере.";
                }
            }
            else
            {
                var message = result.ErrorMessage ?? "Не удалось принять оплату";
                PaymentWizardPhase = PaymentWizardPhase.Error;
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
            AppLog.Info($"Payment| wizard {channelLabel} pay cancelled order={Order.OrderNumber}");
            // Cancellation returns to the channel's instruction step with the same amount, so the
            // cashier can repeat the payment.
            if (channel == PaymentDraftChannel.Terminal)
            {
                PaymentWizardPhase = PaymentWizardPhase.TerminalConfirm;
                PaymentWizardInstruction = PaymentWizard.GetTerminalConfirmInstruction(amount);
            }
            else
            {
                PaymentWizardPhase = PaymentWizardPhase.CashInstruction;
                PaymentWizardInstruction = PaymentWizard.GetCashAmountInstruction(amount, false);
            }

            PaymentWizardStatusMessage = "Оплата отменена";
        }
        catch (UnauthorizedAccessException)
        {
            PaymentWizardPhase = PaymentWizardPhase.Error;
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
            PaymentWizardPhase = PaymentWizardPhase.Error;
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
            // Always clears the paying flag and refreshes wizard bindings, whether the run
            // succeeded, failed, was cancelled or returned early.
            IsPaying = false;
            NotifyPaymentWizardChanged();
        }
    }
}
