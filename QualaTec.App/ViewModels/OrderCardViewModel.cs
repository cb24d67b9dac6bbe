/*
 * Runs a single order card: Load resets all per-order state and starts InitializeAsync without
 * waiting for it. InitializeAsync reads the user's office code and then takes one of four paths: a
 * recipient issue, a payment from the sender, a cash-on-delivery payment taken at the desk after
 * hand-over, or a read-only consultation. Dozens of computed flags are derived from the observable
 * fields and the private flags, so every observable change goes through NotifyCardStateChanged and
 * the Notify* helpers, which raise those flags and update command CanExecute. Payment reads go
 * through LoadPaymentAsync, which brackets them with the loading flag and UpdateManagerNotices.
 * Busy flags make issue, print, refresh and payment actions block each other.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Cashbox;
using QualaTec.Core.Navigation;
using QualaTec.Core.Orders;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.App.Services;

namespace QualaTec.App.ViewModels;

public partial class OrderCardViewModel : ObservableObject
{
    private readonly IEk5AuthService _auth;
    private readonly ISessionRecoveryService _sessionRecovery;
    private readonly IOrderService _orderService;
    private readonly IFittingOrderService _fittingOrderService;
    private readonly SidebarViewModel _sidebar;
    private readonly ShellViewModel _shell;
    private readonly INavigationService _navigation;
    private readonly ITorrirelCodeService _torrirelCodeService;
    private readonly IPaymentDraftService _paymentDraftService;
    private readonly IIssueService _issueService;
    private readonly IPaymentInfoService _paymentInfoService;
    private readonly IPaymentDebtService _paymentDebtService;
    private readonly IOrderPrintService _orderPrintService;
    /// <summary>
    /// The cache service is used only by PrintWaybillAsync; the two-copy waybill and the barcode
    /// label come straight from the print service.
    /// </summary>
    private readonly IOrderPrintCacheService _orderPrintCacheService;

    private TorrirelCodeConfirmInfo? _confirmInfo;
    /// <summary>
    /// Cleared by Load; CanSendCode needs a non-blank phone number on it, so no code can be sent
    /// while it is null.
    /// </summary>
    private TorrirelCodeContact? _selectedContact;
    /// <summary>
    /// Decides between the passport wizard and the code block: ShowPassportIssueFlow needs Passport
    /// and ShowCodeVerificationBlock needs any other value. Load puts it back to Passport.
    /// </summary>
    private IssueMethod _issueMethod = IssueMethod.Passport;
    /// <summary>
    /// Filled by InitializeAsync from the user profile and set to null when the profile read fails
    /// for any reason other than authorization. Load does not clear it, so until InitializeAsync
    /// writes it, it keeps the previous card's value. It feeds the issue, outbound and
    /// delivery-responsibility rules.
    /// </summary>
    private string? _userOfficeCode;
    /// <summary>
    /// Gates CanSendCode; Load sets it back to true for each order.
    /// </summary>
    private bool _canResendCode = true;
    /// <summary>
    /// Puts the card into cash-on-delivery mode after hand-over. Load sets it from the order's
    /// fitting kind, and LoadPaymentInfoAsync sets it when a final-status order still owes money.
    /// While it is true, CanCollectSenderPayment is false, UsesIssuePaymentCheck is true, and the
    /// wizard can open without a confirmed recipient.
    /// </summary>
    private bool _codDeskPaymentPending;
    /// <summary>
    /// Drives ShowRemoveFromFitting and ShowCloseCard; a card that is on fitting offers removal
    /// instead of close.
    /// </summary>
    private bool _isOnFitting;
    /// <summary>
    /// Copied from each PaymentInfoResult. When true, RequiresAppPayment is false, so a debt does
    /// not block the issue. The desk wizard stays closed until the order is handed over, unless the
    /// card is in cash-on-delivery mode or collecting from the sender.
    /// </summary>
    private bool _requiresHandOverBeforeDeskPayment;
    /// <summary>
    /// While true, CanOpenPaymentWizard is false.
    /// </summary>
    private bool _isEnsuringShiftForPayment;
    /// <summary>
    /// Checklist marks for the outbound card, together with the three fields below. Load clears
    /// them, the print and confirm commands set them, and RefreshOutboundCoaching passes all four
    /// to OutboundDeskCoaching.Build.
    /// </summary>
    private bool _outboundWaybillPrinted;
    private bool _outboundBarcodePrinted;
    private bool _outboundWaybillGivenToSender;
    private bool _outboundTrackingTold;
    private PaymentDraftChannel _lastPaymentChannel = PaymentDraftChannel.Cash;
    private CancellationTokenSource? _paymentWizardCts;

    /// <summary>Шаг мастера выдачи по документу (1…7) и подтверждённая печать двух накладных.</summary>
    private int _passportStep = 1;
    /// <summary>
    /// Set only after the two-copy print succeeds and cleared by ResetPassportWizardState, so each
    /// new order needs its own print before CanConfirmStep can pass that step.
    /// </summary>
    private bool _passportWaybillPrinted;

    /// <summary>
    /// Every change raises NotifyCardStateChanged through OnOrderChanged, so swapping in an
    /// enriched or reloaded order refreshes all flags.
    /// </summary>
    [ObservableProperty]
    private OrderSummary? _order;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Load resets it to false; UpdateManagerNotices shows the code-flow hint only when this is
    /// true and the method is not Passport.
    /// </summary>
    [ObservableProperty]
    private bool _canIssueByCode;

    [ObservableProperty]
    private string? _issueMethodHint;

    [ObservableProperty]
    private string? _issueBlockReason;

    [ObservableProperty]
    private string? _appRegistrationNotice;

    [ObservableProperty]
    private string? _appPaymentNotice;

    [ObservableProperty]
    private string? _paymentInfoNotice;

    [ObservableProperty]
    private string? _issueMethodTitle;

    [ObservableProperty]
    private string? _codeSendMessage;

    /// <summary>
    /// Unknown from Load until the first payment or debt read finishes. A failed read sets
    /// Unavailable; an authorization failure leaves the old value.
    /// </summary>
    [ObservableProperty]
    private PaymentInfoStatus _paymentInfoStatus;

    /// <summary>
    /// True only inside LoadPaymentAsync. It hides the issue button's availability, the due and
    /// paid notices and the refresh command while a read is running.
    /// </summary>
    [ObservableProperty]
    private bool _isPaymentInfoLoading;

    /// <summary>
    /// While true, ShowIssueFlow is false and UpdateManagerNotices shows only a "checking" hint.
    /// </summary>
    [ObservableProperty]
    private bool _isIssueOptionsLoading;

    /// <summary>Код, который назвал получатель (поле VerificationCodeBox).</summary>
    [ObservableProperty]
    private string _verificationCode = string.Empty;

    [ObservableProperty]
    private bool _isVerifyingCode;

    [ObservableProperty]
    private bool _isCodeVerified;

    [ObservableProperty]
    private string? _codeVerificationMessage;

    /// <summary>
    /// Set by the final passport step. Together with IsCodeVerified it makes IsRecipientIdentified
    /// true, which unlocks CanIssue and the desk wizard.
    /// </summary>
    [ObservableProperty]
    private bool _passportWizardCompleted;

    [ObservableProperty]
    private IReadOnlyList<OutboundDeskStep> _outboundCoachingSteps = Array.Empty<OutboundDeskStep>();

    /// <summary>
    /// Load and every details reload set both reveal flags back to false, so fresh personal data
    /// starts masked.
    /// </summary>
    [ObservableProperty]
    private bool _isRecipientNameRevealed;

    [ObservableProperty]
    private bool _isRecipientPhoneRevealed;

    [ObservableProperty]
    private bool _isRefreshing;

    [ObservableProperty]
    private bool _isIssuing;

    [ObservableProperty]
    private bool _isPrinting;

    [ObservableProperty]
    private bool _isPrintingBarcode;

    [ObservableProperty]
    private bool _isPaying;

    /// <summary>
    /// While open, the due and loading notices hide and CanIssue is false, so the hand-over cannot
    /// happen in the middle of a payment.
    /// </summary>
    [ObservableProperty]
    private bool _isPaymentWizardOpen;

    /// <summary>
    /// Only CashAmount and TerminalConfirm allow going back; Processing and Success are absent from
    /// the cancel list, so the wizard cannot be closed through cancel in those phases.
    /// </summary>
    [ObservableProperty]
    private PaymentWizardPhase _paymentWizardPhase = PaymentWizardPhase.SelectMethod;

    [ObservableProperty]
    private string? _paymentWizardStatusMessage;

    [ObservableProperty]
    private string? _paymentWizardInstruction;

    /// <summary>Сумма, которую дал клиент наличными (поле CashTenderedBox).</summary>
    [ObservableProperty]
    private string? _cashTenderedText;

    /// <summary>
    /// Only stores the dependencies; nothing is read until Load is called.
    /// </summary>
    public OrderCardViewModel(
        IEk5AuthService auth,
        ISessionRecoveryService sessionRecovery,
        IOrderService orderService,
        IFittingOrderService fittingOrderService,
        SidebarViewModel sidebar,
        ShellViewModel shell,
        INavigationService navigation,
        ITorrirelCodeService torrirelCodeService,
        IPaymentDraftService paymentDraftService,
        IIssueService issueService,
        IPaymentInfoService paymentInfoService,
        IPaymentDebtService paymentDebtService,
        IOrderPrintService orderPrintService,
        IOrderPrintCacheService orderPrintCacheService)
    {
        _auth = auth;
        _sessionRecovery = sessionRecovery;
        _orderService = orderService;
        _fittingOrderService = fittingOrderService;
        _sidebar = sidebar;
        _shell = shell;
        _navigation = navigation;
        _torrirelCodeService = torrirelCodeService;
        _paymentDraftService = paymentDraftService;
        _issueService = issueService;
        _paymentInfoService = paymentInfoService;
        _paymentDebtService = paymentDebtService;
        _orderPrintService = orderPrintService;
        _orderPrintCacheService = orderPrintCacheService;
    }

    /// <summary>
    /// Shows the amount in the details pane only when no notice or wizard already shows it, and
    /// never on an outbound card, which has its own amount line.
    /// </summary>
    public bool ShowAmountInDetails =>
        !IsOutboundCard
        && Order?.AmountDue is { } amount
        && !ShowPaymentDueNotice
        && !ShowPaymentPaidNotice
        && !ShowPaymentLoadingNotice
        && !ShowPaymentWizard;

    /// <summary>
    /// Offered only when the card actually reads a payment (recipient check or sender debt) and no
    /// other load, issue or payment is running.
    /// </summary>
    public bool CanRefreshPaymentInfo =>
        Order is not null
        && (UsesIssuePaymentCheck || CanCollectSenderPayment)
        && !IsPaymentInfoLoading
        && !IsRefreshing
        && !IsIssuing
        && !IsPaying;

    /// <summary>
    /// Example: recipient issue owing 500 with no confirmed recipient gives false; the same order
    /// in cash-on-delivery mode gives true without confirmation. A pending hand-over blocks the
    /// wizard unless the card is in cash-on-delivery or sender mode, and a cashier shift operation
    /// in the shell also blocks it.
    /// </summary>
    public bool CanOpenPaymentWizard =>
        Order is not null
        && ShowPaymentDueNotice
        && (IsRecipientIdentified || CanCollectSenderPayment || _codDeskPaymentPending)
        && Order.AmountDue is > 0
        && !IsPaymentInfoLoading
        && !IsRefreshing
        && !IsIssuing
        && !IsPaying
        && !IsPaymentWizardOpen
        && !_isEnsuringShiftForPayment
        && !_shell.IsCashierShiftBusy
        && (!_requiresHandOverBeforeDeskPayment || _codDeskPaymentPending || CanCollectSenderPayment);

    /// <summary>
    /// The tendered text must parse as money and PaymentWizard.TryCalculateChange must accept it
    /// against the due amount. With a due amount of 0 the button stays disabled.
    /// </summary>
    public bool CanPunchCashReceipt =>
        ShowPaymentWizardCashAmount
        && PaymentAmountDue > 0
        && PaymentWizard.TryParseMoney(CashTenderedText, out var tendered)
        && PaymentWizard.TryCalculateChange(PaymentAmountDue, tendered, out _);

    public bool CanPunchTerminalPayment =>
        ShowPaymentWizardTerminalConfirm && PaymentAmountDue > 0;

    /// <summary>
    /// Cancel is allowed only in the four phases listed and never while IsPaying is true.
    /// </summary>
    public bool CanCancelPaymentWizard =>
        ShowPaymentWizard
        && !IsPaying
        && PaymentWizardPhase is PaymentWizardPhase.SelectMethod or PaymentWizardPhase.CashAmount
            or PaymentWizardPhase.Failed or PaymentWizardPhase.TerminalConfirm;

    /// <summary>
    /// Back is allowed only from the two input phases, cash amount and terminal confirmation.
    /// </summary>
    public bool CanPaymentWizardBack =>
        ShowPaymentWizard
        && !IsPaying
        && PaymentWizardPhase is PaymentWizardPhase.CashAmount or PaymentWizardPhase.TerminalConfirm;

    public bool OpenedFromWarehouse => _navigation.OrderCardReturnPage == NavigationPage.Warehouse;

    public bool OpenedFromCreateOrder => _navigation.OrderCardReturnPage == NavigationPage.CreateOrder;

    /// <summary>
    /// A card with no recorded return page counts as opened from scanning, so it gets the close
    /// button.
    /// </summary>
    public bool OpenedFromScan =>
        _navigation.OrderCardReturnPage is null or NavigationPage.Scan;

    /// <summary>
    /// Depends on _userOfficeCode, which InitializeAsync writes after Load, so this can change once
    /// the profile arrives; NotifyOutboundCardChanged raises it again.
    /// </summary>
    public bool IsOutboundCard =>
        OutboundOrderRules.ShouldUseOutboundCard(Order, _userOfficeCode, OpenedFromCreateOrder);

    /// <summary>
    /// Отправитель платит в выдающем ПВЗ: заказ «Принят в офисе» (в т.ч. передача отправления) или
    /// исходящий с карточкой из приёма. На менеджер ПВЗ — всегда только в выдающем офисе.
    /// </summary>
    public bool CanCollectSenderPayment
        => OutboundOrderRules.CanCollectSenderPayment(Order, _userOfficeCode)
           && !MeetsBaseIssueRules
           && !_codDeskPaymentPending
           && (IsOutboundCard || OutboundOrderRules.IsSenderOfficeDeskStatus(Order?.Status));

    /// <summary>
    /// The recipient-side payment read applies when the order can be issued here or is in
    /// cash-on-delivery mode, and never on an outbound card.
    /// </summary>
    private bool UsesIssuePaymentCheck
        => (MeetsBaseIssueRules || _codDeskPaymentPending) && !IsOutboundCard;

    /// <summary>
    /// Matches a final-status order that is not yet in cash-on-delivery mode. After its payment is
    /// read, a remaining debt switches the card to desk collection.
    /// </summary>
    private bool ShouldCheckCodPaymentAfterIssue
        => !_codDeskPaymentPending && !IsOutboundCard && Order is not null
           && OrderTerminalStatuses.IsFinal(Order.Status);

    public bool ShowOutboundBanner => IsOutboundCard;

    public string OutboundBannerTitle => "Исходящий заказ";

    public string OutboundBannerHint =>
        OutboundDeskCoaching.CurrentFocusHint(OutboundCoachingSteps)
        ?? "Чек-лист исходящего заказа.";

    public bool ShowOutboundAmount =>
        IsOutboundCard
        && Order?.AmountDue is > 0
        && !ShowPaymentDueNotice
        && !ShowPaymentPaidNotice
        && !ShowPaymentWizard;

    public string OutboundAmountText =>
        Order?.AmountDue is { } amountDue
            ? $"К оплате с отправителя: {amountDue:N2} ₽"
            : string.Empty;

    public bool ShowOutboundCoaching =>
        IsOutboundCard && OutboundCoachingSteps.Count > 0;

    public bool ShowOutboundPaymentDue =>
        IsOutboundCard && ShowPaymentDueNotice;

    public bool ShowOutboundPaymentPaid =>
        IsOutboundCard && ShowPaymentPaidNotice;

    public bool ShowOutboundPaymentLoading =>
        IsOutboundCard && ShowPaymentLoadingNotice;

    public bool ShowOutboundPaymentUnavailable =>
        IsOutboundCard && ShowPaymentUnavailableNotice;

    /// <summary>
    /// The issue and outbound variants split the same four notices by IsOutboundCard, so the view
    /// can put them in separate sections without both showing.
    /// </summary>
    public bool ShowIssuePaymentDueNotice =>
        ShowPaymentDueNotice && !IsOutboundCard;

    public bool ShowIssuePaymentPaidNotice =>
        ShowPaymentPaidNotice && !IsOutboundCard;

    public bool ShowIssuePaymentLoadingNotice =>
        ShowPaymentLoadingNotice && !IsOutboundCard;

    public bool ShowIssuePaymentUnavailableNotice =>
        ShowPaymentUnavailableNotice && !IsOutboundCard;

    public bool ShowIssueMethodHeader =>
        !IsOutboundCard && !string.IsNullOrWhiteSpace(IssueMethodTitle);

    public bool ShowGoBack => OpenedFromWarehouse || OpenedFromCreateOrder;

    /// <summary>
    /// Hidden in cash-on-delivery mode, so an order that still owes money cannot be taken off
    /// fitting from the card.
    /// </summary>
    public bool ShowRemoveFromFitting =>
        _isOnFitting
        && !IsCodPaymentPendingOnFitting;

    private bool IsCodPaymentPendingOnFitting =>
        _codDeskPaymentPending
        || Order?.FittingKind == FittingOrderKind.CodPaymentPending;

    public bool ShowCloseCard => !_isOnFitting && OpenedFromScan;

    /// <summary>
    /// Any busy flag blocks printing, and both print kinds share this check, so only one print runs
    /// at a time.
    /// </summary>
    public bool CanPrint
        => Order is not null
           && !IsPrinting
           && !IsPrintingBarcode
           && !IsRefreshing
           && !IsIssuing
           && !IsPaying;

    public bool CanPrintBarcode => CanPrint;

    /// <summary>
    /// Resets every per-order field before loading. The cash-on-delivery flag is set last, from the
    /// order's fitting kind, and InitializeAsync then runs without being awaited, so Load returns
    /// before the profile, fitting and payment data arrive.
    /// </summary>
    public void Load(OrderSummary order)
    {
        Order = order;
        StatusMessage = null;
        CanIssueByCode = false;
        IssueMethodHint = null;
        IssueBlockReason = null;
        AppRegistrationNotice = null;
        AppPaymentNotice = null;
        PaymentInfoNotice = null;
        PaymentInfoStatus = PaymentInfoStatus.Unknown;
        IsPaymentInfoLoading = false;
        _confirmInfo = null;
        _selectedContact = null;
        _canResendCode = true;
        _issueMethod = IssueMethod.Passport;
        IssueMethodTitle = null;
        CodeSendMessage = null;
        ResetCodeVerificationState();
        ResetPassportWizardState();
        ResetPaymentWizardState();
        ResetOutboundCoachingState();
        ResetPersonalDataRevealState();
        _requiresHandOverBeforeDeskPayment = false;
        // A card reopened for an order marked CodPaymentPending resumes desk collection instead of
        // starting a new issue.
        _codDeskPaymentPending = order.FittingKind == FittingOrderKind.CodPaymentPending;
        IsVerifyingCode = false;
        // The task is discarded; InitializeAsync handles its own authorization and profile errors.
        _ = InitializeAsync();
    }
    /// <summary>
    /// Clears the four checklist marks and rebuilds the steps, so a new order starts its checklist
    /// from the beginning.
    /// </summary>
    private void ResetOutboundCoachingState()
    {
        _outboundWaybillPrinted = false;
        _outboundBarcodePrinted = false;
        _outboundWaybillGivenToSender = false;
        _outboundTrackingTold = false;
        RefreshOutboundCoaching();
    }

    /// <summary>
    /// Builds the outbound checklist from the order and the checklist marks; a card that is not
    /// outbound gets an empty list.
    /// </summary>
    private void RefreshOutboundCoaching()
    {
        if (!IsOutboundCard || Order is null)
        {
            OutboundCoachingSteps = Array.Empty<OutboundDeskStep>();
        }
        else
        {
            // The payment step counts as ready only when a read has finished with a known status.
            // Example: loading, or still Unknown after Load, gives false; Paid or Unavailable
            // gives true.
            var paymentReady = !IsPaymentInfoLoading && PaymentInfoStatus != PaymentInfoStatus.Unknown;
            var paymentDue = PaymentInfoStatus == PaymentInfoStatus.PaymentRequired;
            OutboundCoachingSteps = OutboundDeskCoaching.Build(
                Order.OrderNumber,
                Order.Status,
                paymentReady,
                paymentDue,
                Order.AmountDue,
                _outboundWaybillPrinted,
                _outboundBarcodePrinted,
                _outboundWaybillGivenToSender,
                _outboundTrackingTold);
        }

        // These are raised even when the steps did not change, so the confirm buttons always match
        // the current marks.
        OnPropertyChanged(nameof(OutboundCoachingSteps));
        OnPropertyChanged(nameof(ShowOutboundCoaching));
        OnPropertyChanged(nameof(OutboundBannerHint));
        ConfirmOutboundWaybillGivenCommand.NotifyCanExecuteChanged();
        ConfirmOutboundTrackingToldCommand.NotifyCanExecuteChanged();
    }

    public bool CanConfirmOutboundWaybillGiven => IsOutboundCard && !_outboundWaybillGivenToSender;

    public bool CanConfirmOutboundTrackingTold => IsOutboundCard && !_outboundTrackingTold;

    /// <summary>
    /// The masked and revealed texts and both button captions depend on the reveal flags and the
    /// order, so they are raised together.
    /// </summary>
    private void NotifyPersonalDataDisplayChanged()
    {
        OnPropertyChanged(nameof(DisplayRecipientName));
        OnPropertyChanged(nameof(DisplayRecipientPhone));
        OnPropertyChanged(nameof(RecipientNameRevealButtonText));
        OnPropertyChanged(nameof(RecipientPhoneRevealButtonText));
    }

    [RelayCommand]
    private void ToggleRecipientNameReveal()
    {
        IsRecipientNameRevealed = !IsRecipientNameRevealed;
    }

    [RelayCommand]
    private void ToggleRecipientPhoneReveal()
    {
        IsRecipientPhoneRevealed = !IsRecipientPhoneRevealed;
    }

    /// <summary>
    /// Raises every wizard phase flag, amount text and payment command state. Wizard visibility
    /// depends on the payment status, the busy flags and the phase, so one helper keeps them in
    /// step.
    /// </summary>
    private void NotifyPaymentWizardChanged()
    {
        OnPropertyChanged(nameof(ShowPaymentDueNotice));
        OnPropertyChanged(nameof(ShowPaymentLoadingNotice));
        OnPropertyChanged(nameof(ShowPaymentWizard));
        OnPropertyChanged(nameof(PaymentWizardTitle));
        OnPropertyChanged(nameof(ShowPaymentWizardMethodChoice));
        OnPropertyChanged(nameof(ShowPaymentWizardCashAmount));
        OnPropertyChanged(nameof(ShowPaymentWizardTerminalConfirm));
        OnPropertyChanged(nameof(ShowPaymentWizardProcessing));
        OnPropertyChanged(nameof(ShowPaymentWizardSuccess));
        OnPropertyChanged(nameof(ShowPaymentWizardFailed));
        OnPropertyChanged(nameof(PaymentAmountDue));
        OnPropertyChanged(nameof(PaymentAmountDueText));
        OnPropertyChanged(nameof(CashChangeText));
        OnPropertyChanged(nameof(ShowCashChange));
        OnPropertyChanged(nameof(CashTenderedHint));
        OnPropertyChanged(nameof(ShowActionZone));
        OnPropertyChanged(nameof(ShowAmountInDetails));
        OnPropertyChanged(nameof(CanOpenPaymentWizard));
        OnPropertyChanged(nameof(CanPunchCashReceipt));
        OnPropertyChanged(nameof(CanPunchTerminalPayment));
        OnPropertyChanged(nameof(CanCancelPaymentWizard));
        OnPropertyChanged(nameof(CanPaymentWizardBack));
        OnPropertyChanged(nameof(CanSelectCashMethod));
        OnPropertyChanged(nameof(CanSelectTerminalMethod));
        OpenPaymentWizardCommand.NotifyCanExecuteChanged();
        SelectCashPaymentMethodCommand.NotifyCanExecuteChanged();
        SelectTerminalPaymentMethodCommand.NotifyCanExecuteChanged();
        PunchCashReceiptCommand.NotifyCanExecuteChanged();
        PunchTerminalPaymentCommand.NotifyCanExecuteChanged();
        CancelPaymentWizardCommand.NotifyCanExecuteChanged();
        PaymentWizardBackCommand.NotifyCanExecuteChanged();
        ClosePaymentWizardCommand.NotifyCanExecuteChanged();
        RetryCashPaymentCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Ends by rebuilding the checklist, because the steps depend on IsOutboundCard, which this
    /// helper raises.
    /// </summary>
    private void NotifyOutboundCardChanged()
    {
        OnPropertyChanged(nameof(OpenedFromCreateOrder));
        OnPropertyChanged(nameof(IsOutboundCard));
        OnPropertyChanged(nameof(CanCollectSenderPayment));
        OnPropertyChanged(nameof(ShowOutboundBanner));
        OnPropertyChanged(nameof(OutboundBannerTitle));
        OnPropertyChanged(nameof(OutboundBannerHint));
        OnPropertyChanged(nameof(ShowOutboundAmount));
        OnPropertyChanged(nameof(OutboundAmountText));
        OnPropertyChanged(nameof(ShowGoBack));
        OnPropertyChanged(nameof(CanPrintBarcode));
        OnPropertyChanged(nameof(ShowOutboundCoaching));
        OnPropertyChanged(nameof(OutboundCoachingSteps));
        OnPropertyChanged(nameof(ShowPaymentDueNotice));
        OnPropertyChanged(nameof(ShowPaymentPaidNotice));
        OnPropertyChanged(nameof(ShowPaymentLoadingNotice));
        OnPropertyChanged(nameof(CanOpenPaymentWizard));
        OnPropertyChanged(nameof(CanRefreshPaymentInfo));
        PrintBarcodeCommand.NotifyCanExecuteChanged();
        OpenPaymentWizardCommand.NotifyCanExecuteChanged();
        RefreshPaymentInfoCommand.NotifyCanExecuteChanged();
        RefreshOutboundCoaching();
    }

    private void NotifyDeliveryResponsibilityChanged()
    {
        OnPropertyChanged(nameof(DeliveryResponsibilityKind));
        OnPropertyChanged(nameof(ShowDeliveryResponsibilityBlock));
        OnPropertyChanged(nameof(ShowDeliveryResponsibilityOur));
        OnPropertyChanged(nameof(ShowDeliveryResponsibilityWarning));
        OnPropertyChanged(nameof(DeliveryResponsibilityHint));
    }

    /// <summary>
    /// Also calls the outbound and passport helpers, so this one call covers the flags of all three
    /// flows.
    /// </summary>
    private void NotifyIssueFlowChanged()
    {
        OnPropertyChanged(nameof(MeetsBaseIssueRules));
        OnPropertyChanged(nameof(IsRecipientIdentified));
        OnPropertyChanged(nameof(ShowIssueFlow));
        OnPropertyChanged(nameof(ShowCodeVerificationBlock));
        OnPropertyChanged(nameof(CodeEntryHelperText));
        OnPropertyChanged(nameof(ShowProminentPickupInfo));
        OnPropertyChanged(nameof(ShowCompactPickupInfo));
        OnPropertyChanged(nameof(ShowConsultationInfo));
        OnPropertyChanged(nameof(ShowOverdue));
        OnPropertyChanged(nameof(CanIssue));
        OnPropertyChanged(nameof(ShowPassportIssueFlow));
        OnPropertyChanged(nameof(ShowPassportWizard));
        OnPropertyChanged(nameof(ShowIssueButton));
        OnPropertyChanged(nameof(RequiresAppPayment));
        OnPropertyChanged(nameof(ShowPaymentWizard));
        OnPropertyChanged(nameof(CanOpenPaymentWizard));
        OnPropertyChanged(nameof(OpenPaymentWizardToolTip));
        OnPropertyChanged(nameof(PayAfterIdentityHint));
        OnPropertyChanged(nameof(ShowActionZone));
        OnPropertyChanged(nameof(ShowAmountInDetails));
        OnPropertyChanged(nameof(CanSendCode));
        NotifyOutboundCardChanged();
        NotifyPassportWizardChanged();
        VerifyCodeCommand.NotifyCanExecuteChanged();
        IssueCommand.NotifyCanExecuteChanged();
        SendCodeCommand.NotifyCanExecuteChanged();
        OpenPaymentWizardCommand.NotifyCanExecuteChanged();
    }

    private void NotifyPassportWizardChanged()
    {
        OnPropertyChanged(nameof(PassportCurrentStep));
        OnPropertyChanged(nameof(PassportStepProgress));
        OnPropertyChanged(nameof(CanConfirmPassportStep));
        OnPropertyChanged(nameof(CanPassportPrint));
        OnPropertyChanged(nameof(CanPassportWizardBack));
        OnPropertyChanged(nameof(ShowPassportAppInstallChoice));
        OnPropertyChanged(nameof(ShowPassportStepConfirm));
        OnPropertyChanged(nameof(CanPassportAppInstallChoice));
        OnPropertyChanged(nameof(ShowActionZone));
        ConfirmPassportStepCommand.NotifyCanExecuteChanged();
        PassportPrintCommand.NotifyCanExecuteChanged();
        PassportWizardBackCommand.NotifyCanExecuteChanged();
        PassportAppInstalledCommand.NotifyCanExecuteChanged();
        PassportAppDeclinedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Reads the office code first, because the issue, outbound and sender-payment rules all need
    /// it. An authorization failure asks for session recovery and stops the card here; any other
    /// failure continues with a null office code.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            var profile = await _auth.GetCurrentUserProfileAsync();
            _userOfficeCode = profile?.OfficeCode;
        }
        catch (UnauthorizedAccessException)
        {
            _sessionRecovery.RequestRecovery(null);
            return;
        }
        catch
        {
            _userOfficeCode = null;
        }

        // The office code has just changed, so the flags derived from it are raised before fitting
        // presence and notices are refreshed.
        OnPropertyChanged(nameof(MeetsBaseIssueRules));
        NotifyOutboundCardChanged();
        OnPropertyChanged(nameof(CanCollectSenderPayment));
        NotifyDeliveryResponsibilityChanged();
        await RefreshFittingPresenceAsync();
        NotifyIssueFlowChanged();
        UpdateManagerNotices();

        // Enrichment starts here and runs alongside the issue and payment loads; it is awaited
        // only at the end.
        var detailsTask = TryEnrichDetailsTabAsync();
        // Issue options load before the payment read, so the method is known when the notices are
        // built. Example: an issuable order gets its options and then its payment info; an
        // outbound order that can pay as sender gets its debt; a reopened cash-on-delivery order
        // gets only its payment info.
        if (MeetsBaseIssueRules && !IsOutboundCard)
        {
            await LoadIssueOptionsAsync();
            await LoadPaymentInfoAsync("card_open");
        }
        else if (CanCollectSenderPayment)
        {
            await LoadPaymentDebtAsync("card_open");
        }
        else if (_codDeskPaymentPending || ShouldCheckCodPaymentAfterIssue)
        {
            // The reason string only tags the log line written by LoadPaymentAsync.
            await LoadPaymentInfoAsync(_codDeskPaymentPending ? "cod_pending_reopen" : "cod_after_issue_reopen");
        }

        await detailsTask;
    }

    /// <summary>
    /// Fills details only when the order lacks the responsible delivery office; an order that
    /// already has one skips the remote call.
    /// </summary>
    private async Task TryEnrichDetailsTabAsync()
    {
        if (Order is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(Order.ResponsibleForDeliveryOffice))
        {
            return;
        }

        try
        {
            var orderNumber = Order.OrderNumber;
            var enriched = await _orderService.EnrichConsultationDetailsAsync(orderNumber);
            // A card loaded for another order meanwhile keeps its own order.
            if (enriched is null || Order?.OrderNumber != orderNumber)
            {
                return;
            }

            // The cash-on-delivery mark is applied again to the enriched order, so replacing Order
            // does not drop desk-collection mode.
            var previousFitting = Order.FittingKind;
            Order = enriched;
            if (_codDeskPaymentPending || previousFitting == FittingOrderKind.CodPaymentPending)
            {
                Order = Order.WithFittingKind(FittingOrderKind.CodPaymentPending);
            }

            // The shell gets the enriched object, so it and the card show the same order.
            _shell.SetCurrentOrder(Order);
        }
        catch (UnauthorizedAccessException)
        {
            _sessionRecovery.RequestRecovery(null);
        }
        catch
        {
            // Список заказов остаётся основным источником деталей.
        }
    }

    /// <summary>
    /// Rebuilds the block reason, method title, hint and payment notices from the current flags. It
    /// handles sender and outbound cards first, then orders not issued here, then cash-on-delivery
    /// after hand-over, and finally the normal issue flow.
    /// </summary>
    private void UpdateManagerNotices()
    {
        if (Order is null)
        {
            IssueBlockReason = null;
            AppRegistrationNotice = null;
            AppPaymentNotice = null;
            IssueMethodHint = null;
            IssueMethodTitle = null;
            OnPropertyChanged(nameof(ShowActionZone));
            return;
        }

        if (IsOutboundCard || CanCollectSenderPayment)
        {
            // Отправитель к выдаче не относится — не выводим причины «у вас не тот офис»,
            // «предоставьте паспорт» и инструкции по выдаче получателю.
            IssueBlockReason = null;
            AppRegistrationNotice = null;
            IssueMethodHint = null;
            // An outbound card shows its own banner, so only a sender payment on a non-outbound
            // card gets a title.
            IssueMethodTitle = IsOutboundCard ? null : "Оплата с отправителя";

            if (IsPaymentInfoLoading)
            {
                AppPaymentNotice = null;
                PaymentInfoNotice = null;
            }
            else if (PaymentInfoStatus == PaymentInfoStatus.PaymentRequired)
            {
                // A missing amount is shown as 0.00 instead of failing the format.
                var amount = Order.AmountDue ?? 0;
                AppPaymentNotice = $"К оплате с отправителя {amount:N2} ₽. Примите оплату на стойке (нал или терминал).";
            }
            else if (PaymentInfoStatus == PaymentInfoStatus.Paid)
            {
                AppPaymentNotice = "С отправителя к оплате 0 ₽";
                PaymentInfoNotice = null;
            }
            else if (PaymentInfoStatus == PaymentInfoStatus.Unavailable)
            {
                AppPaymentNotice = "Не удалось проверить долг отправителя";
            }
            else
            {
                AppPaymentNotice = null;
            }

            OnPropertyChanged(nameof(ShowActionZone));
            OnPropertyChanged(nameof(ShowOutboundAmount));
            OnPropertyChanged(nameof(OutboundAmountText));
            OnPropertyChanged(nameof(OutboundBannerHint));
            OnPropertyChanged(nameof(CanCollectSenderPayment));
            OnPropertyChanged(nameof(CanOpenPaymentWizard));
            OnPropertyChanged(nameof(ShowPaymentDueNotice));
            OnPropertyChanged(nameof(ShowPaymentPaidNotice));
            OnPropertyChanged(nameof(ShowPaymentLoadingNotice));
            OnPropertyChanged(nameof(ShowOutboundPaymentDue));
            OnPropertyChanged(nameof(ShowOutboundPaymentPaid));
            OnPropertyChanged(nameof(ShowOutboundPaymentLoading));
            OnPropertyChanged(nameof(ShowOutboundPaymentUnavailable));
            OnPropertyChanged(nameof(ShowIssuePaymentDueNotice));
            OnPropertyChanged(nameof(ShowIssuePaymentPaidNotice));
            OnPropertyChanged(nameof(ShowIssuePaymentLoadingNotice));
            OnPropertyChanged(nameof(ShowIssuePaymentUnavailableNotice));
            OnPropertyChanged(nameof(ShowIssueMethodHeader));
            OpenPaymentWizardCommand.NotifyCanExecuteChanged();
            RefreshOutboundCoaching();
            return;
        }

        // The block reason is computed even for issuable orders. The branch below copies it into
        // the hint only when nothing can be issued.
        IssueBlockReason = OrderIssueRules.GetBlockReason(Order, _userOfficeCode);

        // No issue and no cash-on-delivery means consultation: only the block reason is shown, as
        // the hint.
        if (!MeetsBaseIssueRules && !_codDeskPaymentPending)
        {
            AppRegistrationNotice = null;
            AppPaymentNotice = null;
            PaymentInfoNotice = null;
            IssueMethodHint = IssueBlockReason;
            IssueMethodTitle = null;
            OnPropertyChanged(nameof(ShowActionZone));
            return;
        }

        // After hand-over the card only collects the payment, so the block reason and registration
        // notice are cleared.
        if (_codDeskPaymentPending && !MeetsBaseIssueRules)
        {
            IssueBlockReason = null;
            AppRegistrationNotice = null;
            IssueMethodTitle = "Наложенный платёж после вручения";
            var npAmount = Order.AmountDue ?? 0;
            // For statuses other than PaymentRequired and Paid, the previous notice is kept rather
            // than cleared.
            AppPaymentNotice = PaymentInfoStatus == PaymentInfoStatus.PaymentRequired
                ? CashOnDeliveryRules.AfterIssuePaymentHint(npAmount)
                : PaymentInfoStatus == PaymentInfoStatus.Paid
                    ? "Оплата подтверждена"
                    : AppPaymentNotice;
            // The keep-the-card-open hint shows only while payment is still required.
            IssueMethodHint = PaymentInfoStatus == PaymentInfoStatus.PaymentRequired
                ? "Не закрывайте карточку, пока не примете оплату на стойке или не обновите статус."
                : null;
            OnPropertyChanged(nameof(PayAfterIdentityHint));
            OnPropertyChanged(nameof(OpenPaymentWizardToolTip));
            OnPropertyChanged(nameof(CanOpenPaymentWizard));
            OnPropertyChanged(nameof(ShowIssueButton));
            OnPropertyChanged(nameof(ShowPaymentDueNotice));
            OnPropertyChanged(nameof(ShowIssuePaymentDueNotice));
            OnPropertyChanged(nameof(ShowActionZone));
            OpenPaymentWizardCommand.NotifyCanExecuteChanged();
            IssueCommand.NotifyCanExecuteChanged();
            return;
        }

        // Cleared first, so the payment notice appears only when a finished read says payment is
        // required.
        AppPaymentNotice = null;

        if (!IsPaymentInfoLoading && PaymentInfoStatus == PaymentInfoStatus.PaymentRequired)
        {
            var amount = Order.AmountDue ?? 0;
            // Three wordings. If the payment waits for hand-over, the cash-on-delivery or
            // app-payment hint is shown. Otherwise a confirmed recipient is offered app payment,
            // and an unconfirmed one is first asked to confirm.
            AppPaymentNotice = _requiresHandOverBeforeDeskPayment
                ? _codDeskPaymentPending
                    ? CashOnDeliveryRules.AfterIssuePaymentHint(amount)
                    : CashOnDeliveryRules.AppPaymentHint(amount, IsRecipientIdentified)
                : IsRecipientIdentified
                ? $"К оплате {amount:N2} ₽. Предложите получателю оплатить заказ в приложении TORRIREL — без оплаты выдать нельзя."
                : $"К оплате {amount:N2} ₽. Сначала подтвердите получателя (код или документ), затем оплата.";
        }

        // Until the issue options are known the method is not final, so only the checking hint is
        // shown and the rest is left as it was.
        if (IsIssueOptionsLoading)
        {
            AppRegistrationNotice = null;
            IssueMethodTitle = null;
            IssueMethodHint = "Проверяем способ выдачи...";
            OnPropertyChanged(nameof(ShowActionZone));
            return;
        }

        var presentation = IssueMethodClassifier.GetPresentation(_issueMethod);
        IssueMethodTitle = $"Как выдаём этот заказ: {presentation.CardTitle}";

        // The passport registration notice shows only before the wizard is visible and before it
        // is completed.
        AppRegistrationNotice = _issueMethod == IssueMethod.Passport && !PassportWizardCompleted && !ShowPassportWizard
            ? presentation.PassportNotice
            : null;

        // For Passport: once the wizard is completed the hint depends on payment (paid, hand-over
        // first, or check payment); while the wizard shows, no hint; otherwise the passport
        // notice. For code methods the hint comes from the classifier. Failing both, only
        // cash-on-delivery mode gets a hint.
        IssueMethodHint = _issueMethod == IssueMethod.Passport && ShowPassportIssueFlow
            ? PassportWizardCompleted
                ? PaymentInfoStatus == PaymentInfoStatus.Paid
                    ? "Инструкция пройдена — можно выдавать заказ"
                    : _requiresHandOverBeforeDeskPayment
                        ? "Инструкция пройдена — выдайте заказ, затем примите НП на стойке (или пусть оплатят в приложении)"
                        : "Инструкция пройдена — проверьте оплату и при необходимости примите на стойке"
                : ShowPassportWizard
                    ? null
                    : presentation.PassportNotice
            : _issueMethod != IssueMethod.Passport && CanIssueByCode
                ? IssueMethodClassifier.GetCodeFlowHint(_issueMethod, IsCodeVerified, CodeSendMessage)
                : _codDeskPaymentPending
                    ? CashOnDeliveryRules.AfterIssuePaymentHint(Order.AmountDue ?? 0)
                    : null;

        OnPropertyChanged(nameof(PayAfterIdentityHint));
        OnPropertyChanged(nameof(OpenPaymentWizardToolTip));
        OnPropertyChanged(nameof(ShowActionZone));
    }

    /// <summary>
    /// Reloads the order and returns it, or returns null and changes nothing when there is no order
    /// or the load finds nothing. Exceptions are left to the callers.
    /// </summary>
    private async Task<OrderSummary?> FetchAndApplyOrderDetailsAsync()
    {
        if (Order is null)
        {
            return null;
        }

        var loaded = await _orderService.LoadDetailsAsync(Order.OrderNumber);
        if (loaded is null)
        {
            return null;
        }

        // Fitting metadata and the sidebar are updated before Order is replaced, so the fitting
        // presence check below reads the new data.
        await _fittingOrderService.UpdateMetadataAsync(loaded);
        await _sidebar.RefreshFittingOrdersAsync();
        _shell.SetCurrentOrder(loaded);
        Order = loaded;

        // Freshly loaded personal data starts masked again.
        ResetPersonalDataRevealState();
        await RefreshFittingPresenceAsync();
        NotifyIssueFlowChanged();
        UpdateManagerNotices();

        return loaded;
    }

    /// <summary>Заказ выдаётся в этом ПВЗ по статусу и офису (без учёта получателя и оплаты).</summary>
    public bool MeetsBaseIssueRules => Order is not null && OrderIssueRules.CanIssue(Order, _userOfficeCode);

    /// <summary>Получатель подтверждён кодом или пройденной инструкцией выдачи по документу.</summary>
    public bool IsRecipientIdentified => IsCodeVerified || PassportWizardCompleted;

    /// <summary>
    /// Payment notices apply both to the recipient payment check and to sender debt collection.
    /// </summary>
    private bool UsesPaymentNotices => UsesIssuePaymentCheck || CanCollectSenderPayment;

    /// <summary>
    /// The due notice gives way to the open wizard, which shows the amount itself.
    /// </summary>
    public bool ShowPaymentDueNotice =>
        UsesPaymentNotices && !IsPaymentInfoLoading && !IsPaymentWizardOpen
        && PaymentInfoStatus == PaymentInfoStatus.PaymentRequired;

    public bool ShowPaymentPaidNotice =>
        UsesPaymentNotices && !IsPaymentInfoLoading && PaymentInfoStatus == PaymentInfoStatus.Paid;

    /// <summary>
    /// The loading notice hides while the wizard is open, matching the due notice.
    /// </summary>
    public bool ShowPaymentLoadingNotice =>
        UsesPaymentNotices && IsPaymentInfoLoading && !IsPaymentWizardOpen;

    public bool ShowPaymentUnavailableNotice =>
        UsesPaymentNotices && !IsPaymentInfoLoading && PaymentInfoStatus == PaymentInfoStatus.Unavailable;

    /// <summary>
    /// Оплату нужно принять до выдачи: долг есть, и это не наложенный платёж, который берут после
    /// передачи заказа.
    /// </summary>
    public bool RequiresAppPayment =>
        UsesIssuePaymentCheck && !_codDeskPaymentPending && !_requiresHandOverBeforeDeskPayment
        && PaymentInfoStatus == PaymentInfoStatus.PaymentRequired;

    /// <summary>
    /// The tooltip explains why the wizard is closed, checked in this order: no confirmed
    /// recipient, then a payment that waits for hand-over, then a generic message.
    /// </summary>
    public string OpenPaymentWizardToolTip =>
        CanOpenPaymentWizard
            ? "Принять оплату на стойке: наличные или терминал"
            : !IsRecipientIdentified && !CanCollectSenderPayment && !_codDeskPaymentPending
                ? "Сначала подтвердите получателя (код или документ)"
                : _requiresHandOverBeforeDeskPayment && !_codDeskPaymentPending && !CanCollectSenderPayment
                    ? "Наложенный платёж принимают после выдачи заказа"
                    : "Оплата на стойке сейчас недоступна";

    /// <summary>
    /// Shown only while a recipient payment is due and nobody is confirmed yet; cash-on-delivery
    /// mode does not need confirmation.
    /// </summary>
    public string? PayAfterIdentityHint =>
        ShowIssuePaymentDueNotice && !IsRecipientIdentified && !_codDeskPaymentPending
            ? "Оплата на стойке станет доступна после подтверждения получателя."
            : null;

    /// <summary>
    /// The action area appears whenever any issue, payment or hint content exists for a loaded
    /// order.
    /// </summary>
    public bool ShowActionZone =>
        Order is not null
        && (ShowIssueFlow || ShowPaymentWizard || ShowPaymentDueNotice || CanCollectSenderPayment
            || _codDeskPaymentPending || !string.IsNullOrWhiteSpace(IssueMethodHint)
            || !string.IsNullOrWhiteSpace(AppPaymentNotice));

    /// <summary>Блок выдачи: заказ выдаётся здесь и способ выдачи уже известен.</summary>
    public bool ShowIssueFlow => MeetsBaseIssueRules && !IsOutboundCard && !IsIssueOptionsLoading;

    public bool ShowCodeVerificationBlock => ShowIssueFlow && _issueMethod != IssueMethod.Passport;

    public bool ShowPassportIssueFlow => ShowIssueFlow && _issueMethod == IssueMethod.Passport;

    /// <summary>
    /// The wizard disappears once completed, and the issue button takes its place in the passport
    /// flow.
    /// </summary>
    public bool ShowPassportWizard => ShowPassportIssueFlow && !PassportWizardCompleted;

    public string CodeEntryHelperText => IssueMethodClassifier.GetCodeEntryHelper(_issueMethod);

    /// <summary>
    /// Blocked after a successful verification, during verification, when a resend is not allowed,
    /// or when no phone number is chosen.
    /// </summary>
    public bool CanSendCode =>
        ShowCodeVerificationBlock && !IsCodeVerified && !IsVerifyingCode && _canResendCode
        && !string.IsNullOrWhiteSpace(_selectedContact?.PhoneNumber);

    /// <summary>
    /// Needs a non-blank code typed into the box; the same flags as sending must allow it.
    /// </summary>
    private bool CanVerifyCode =>
        ShowCodeVerificationBlock && !IsCodeVerified && !IsVerifyingCode && !string.IsNullOrWhiteSpace(VerificationCode);

    /// <summary>
    /// Issue needs a confirmed recipient, and any payment that must come before the hand-over
    /// must be taken first.
    /// </summary>
    public bool CanIssue =>
        ShowIssueFlow && IsRecipientIdentified && !RequiresAppPayment
        && !IsIssuing && !IsPaying && !IsPaymentInfoLoading && !IsRefreshing && !IsPaymentWizardOpen;

    /// <summary>
    /// The issue button shows with the issue flow even when CanIssue is false, so it appears
    /// disabled instead of hidden.
    /// </summary>
    public bool ShowIssueButton => ShowIssueFlow;

    /// <summary>Крупно полка и места — когда заказ выдают здесь; иначе компактно.</summary>
    public bool ShowProminentPickupInfo => MeetsBaseIssueRules && !IsOutboundCard;

    /// <summary>
    /// Exactly one of the prominent and compact pickup views shows for a loaded order.
    /// </summary>
    public bool ShowCompactPickupInfo => Order is not null && !ShowProminentPickupInfo;

    /// <summary>Консультация: заказ не выдаётся здесь — показываем, кто за него отвечает.</summary>
    public bool ShowConsultationInfo =>
        Order is not null && !MeetsBaseIssueRules && !IsOutboundCard && !_codDeskPaymentPending;

    public bool ShowOverdue => !string.IsNullOrWhiteSpace(Order?.Overdue);

    /// <summary>
    /// A null office code is passed as an empty string.
    /// </summary>
    public DeliveryResponsibilityKind DeliveryResponsibilityKind =>
        DeliveryResponsibility.Classify(Order?.ResponsibleForDeliveryOffice, _userOfficeCode ?? string.Empty);

    public bool ShowDeliveryResponsibilityBlock => DeliveryResponsibilityKind != DeliveryResponsibilityKind.Unknown;

    public bool ShowDeliveryResponsibilityOur => DeliveryResponsibilityKind == DeliveryResponsibilityKind.OurOffice;

    public bool ShowDeliveryResponsibilityWarning => DeliveryResponsibilityKind == DeliveryResponsibilityKind.OtherOffice;

    public string? DeliveryResponsibilityHint => DeliveryResponsibility.GetManagerHint(DeliveryResponsibilityKind);

    /// <summary>
    /// Revealed shows the stored value or a dash; masked passes the value, which may be null, to
    /// the masking helper.
    /// </summary>
    public string DisplayRecipientName =>
        IsRecipientNameRevealed ? Order?.RecipientMasked ?? "—" : PersonalDataMasking.MaskFullName(Order?.RecipientMasked);

    public string DisplayRecipientPhone =>
        IsRecipientPhoneRevealed ? Order?.RecipientPhone ?? "—" : PersonalDataMasking.MaskPhone(Order?.RecipientPhone);

    public string RecipientNameRevealButtonText => IsRecipientNameRevealed ? "Скрыть" : "Показать";

    public string RecipientPhoneRevealButtonText => IsRecipientPhoneRevealed ? "Скрыть" : "Показать";

    /// <summary>
    /// The step object describes what the current step needs: a print, an app-install choice, or
    /// whether it is final.
    /// </summary>
    public PassportIssueStep PassportCurrentStep => PassportIssueWizard.GetStep(_passportStep);

    /// <summary>
    /// Example: step 3 reads "Шаг 3 из " followed by PassportIssueWizard.TotalSteps.
    /// </summary>
    public string PassportStepProgress => $"Шаг {_passportStep} из {PassportIssueWizard.TotalSteps}";

    /// <summary>
    /// The wizard rules decide whether the current step can be confirmed, given whether the
    /// two-copy waybill has printed.
    /// </summary>
    public bool CanConfirmPassportStep =>
        ShowPassportWizard && PassportIssueWizard.CanConfirmStep(_passportStep, _passportWaybillPrinted);

    /// <summary>
    /// Shares CanPrint, so a step that needs a print is blocked while any other print or busy
    /// operation is running.
    /// </summary>
    public bool CanPassportPrint => ShowPassportWizard && PassportCurrentStep.RequiresPrint && CanPrint;

    public bool CanPassportWizardBack => ShowPassportWizard && _passportStep > 1;

    /// <summary>
    /// Exactly one of the app-install choice and the plain confirm button shows on each wizard
    /// step.
    /// </summary>
    public bool ShowPassportAppInstallChoice => ShowPassportWizard && PassportCurrentStep.RequiresAppInstallChoice;

    public bool ShowPassportStepConfirm => ShowPassportWizard && !PassportCurrentStep.RequiresAppInstallChoice;

    public bool CanPassportAppInstallChoice => ShowPassportAppInstallChoice && !IsIssuing;

    /// <summary>
    /// All these partial hooks funnel into NotifyCardStateChanged, so the derived flags are
    /// re-raised after any input change without tracking which flags depend on which input.
    /// </summary>
    partial void OnOrderChanged(OrderSummary? value) => NotifyCardStateChanged();

    partial void OnPaymentInfoStatusChanged(PaymentInfoStatus value) => NotifyCardStateChanged();

    partial void OnIsPaymentInfoLoadingChanged(bool value) => NotifyCardStateChanged();

    partial void OnIsIssueOptionsLoadingChanged(bool value) => NotifyCardStateChanged();

    partial void OnCanIssueByCodeChanged(bool value) => NotifyCardStateChanged();

    partial void OnIsCodeVerifiedChanged(bool value) => NotifyCardStateChanged();

    partial void OnIsVerifyingCodeChanged(bool value) => NotifyCardStateChanged();

    partial void OnPassportWizardCompletedChanged(bool value) => NotifyCardStateChanged();

    partial void OnIsRefreshingChanged(bool value) => NotifyCardStateChanged();

    partial void OnIsIssuingChanged(bool value) => NotifyCardStateChanged();

    partial void OnIsPrintingChanged(bool value) => NotifyCardStateChanged();

    partial void OnIsPrintingBarcodeChanged(bool value) => NotifyCardStateChanged();

    partial void OnIsPayingChanged(bool value) => NotifyCardStateChanged();

    partial void OnIsPaymentWizardOpenChanged(bool value) => NotifyCardStateChanged();

    partial void OnPaymentWizardPhaseChanged(PaymentWizardPhase value) => NotifyCardStateChanged();

    /// <summary>
    /// Only the change and the punch button follow the typed amount; raising the phase flags here
    /// would make the view re-select the box on every keystroke.
    /// </summary>
    partial void OnCashTenderedTextChanged(string? value)
    {
        OnPropertyChanged(nameof(CashChangeText));
        OnPropertyChanged(nameof(ShowCashChange));
        OnPropertyChanged(nameof(CanPunchCashReceipt));
        PunchCashReceiptCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only the verify command depends on the typed code.
    /// </summary>
    partial void OnVerificationCodeChanged(string value) => VerifyCodeCommand.NotifyCanExecuteChanged();

    partial void OnIssueMethodTitleChanged(string? value) => OnPropertyChanged(nameof(ShowIssueMethodHeader));

    partial void OnIsRecipientNameRevealedChanged(bool value) => NotifyPersonalDataDisplayChanged();

    partial void OnIsRecipientPhoneRevealedChanged(bool value) => NotifyPersonalDataDisplayChanged();

    /// <summary>
    /// Re-raises every derived flag and command state after the order, its payment, the code,
    /// the passport wizard or a busy flag changed.
    /// </summary>
    private void NotifyCardStateChanged()
    {
        // The issue-flow helper also covers the outbound and passport flags; the calls below add
        // the notices and commands it does not cover.
        NotifyIssueFlowChanged();
        NotifyPaymentWizardChanged();
        NotifyPersonalDataDisplayChanged();
        NotifyDeliveryResponsibilityChanged();
        OnPropertyChanged(nameof(ShowPaymentPaidNotice));
        OnPropertyChanged(nameof(ShowPaymentUnavailableNotice));
        OnPropertyChanged(nameof(ShowIssuePaymentDueNotice));
        OnPropertyChanged(nameof(ShowIssuePaymentPaidNotice));
        OnPropertyChanged(nameof(ShowIssuePaymentLoadingNotice));
        OnPropertyChanged(nameof(ShowIssuePaymentUnavailableNotice));
        OnPropertyChanged(nameof(ShowOutboundPaymentDue));
        OnPropertyChanged(nameof(ShowOutboundPaymentPaid));
        OnPropertyChanged(nameof(ShowOutboundPaymentLoading));
        OnPropertyChanged(nameof(ShowOutboundPaymentUnavailable));
        OnPropertyChanged(nameof(ShowIssueMethodHeader));
        OnPropertyChanged(nameof(ShowRemoveFromFitting));
        OnPropertyChanged(nameof(ShowCloseCard));
        OnPropertyChanged(nameof(CanPrint));
        OnPropertyChanged(nameof(CanConfirmOutboundWaybillGiven));
        OnPropertyChanged(nameof(CanConfirmOutboundTrackingTold));
        PrintWaybillCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The flag setters already notify, but the notify is repeated so the texts also refresh when
    /// both flags were already false.
    /// </summary>
    private void ResetPersonalDataRevealState()
    {
        IsRecipientNameRevealed = false;
        IsRecipientPhoneRevealed = false;
        NotifyPersonalDataDisplayChanged();
    }

    private void ResetCodeVerificationState()
    {
        VerificationCode = string.Empty;
        IsCodeVerified = false;
        CodeVerificationMessage = null;
    }

    /// <summary>
    /// Back to step 1 with no print and not completed; used by Load for each new order.
    /// </summary>
    private void ResetPassportWizardState()
    {
        _passportStep = 1;
        _passportWaybillPrinted = false;
        PassportWizardCompleted = false;
        NotifyPassportWizardChanged();
    }

    /// <summary>
    /// Clamped to 1..TotalSteps. Example: back from step 1 stays at 1, and moving forward from the
    /// last step stays at the last.
    /// </summary>
    private void MovePassportStep(int delta)
    {
        _passportStep = Math.Clamp(_passportStep + delta, 1, PassportIssueWizard.TotalSteps);
        NotifyPassportWizardChanged();
    }

    /// <summary>Подтвердить шаг инструкции; после последнего шага получатель считается подтверждённым.</summary>
    [RelayCommand(CanExecute = nameof(CanConfirmPassportStep))]
    private void ConfirmPassportStep()
    {
        // The final step only marks the wizard as completed and does not move the step, so
        // ShowPassportWizard turns false and the issue button takes over.
        if (PassportCurrentStep.IsFinalStep)
        {
            PassportWizardCompleted = true;
        }
        else
        {
            MovePassportStep(1);
        }

        // The hint and notices depend on the step and completion, so they are rebuilt after each
        // confirmation.
        UpdateManagerNotices();
    }

    [RelayCommand(CanExecute = nameof(CanPassportWizardBack))]
    private void PassportWizardBack() => MovePassportStep(-1);

    /// <summary>Шаг 1: получателю предложили приложение — он его установил.</summary>
    [RelayCommand(CanExecute = nameof(CanPassportAppInstallChoice))]
    private void PassportAppInstalled() => AnswerPassportAppInstall(true);

    /// <summary>Шаг 1: получатель отказался от приложения.</summary>
    [RelayCommand(CanExecute = nameof(CanPassportAppInstallChoice))]
    private void PassportAppDeclined() => AnswerPassportAppInstall(false);

    /// <summary>
    /// The answer is only written to the log; both answers move the wizard to the next step.
    /// </summary>
    private void AnswerPassportAppInstall(bool installed)
    {
        AppLog.Info($"Passport| app install order={Order?.OrderNumber} installed={installed}");
        MovePassportStep(1);
    }

    /// <summary>Шаг 2: накладная в двух экземплярах из ЭК5.</summary>
    [RelayCommand(CanExecute = nameof(CanPassportPrint))]
    private async Task PassportPrintAsync()
    {
        // Two copies are requested, and "waybill-2" is the file prefix. The print flag is set only
        // when the PDF was saved and opened.
        if (await PrintPdfAsync(n => _orderPrintService.GetOrderWaybillPdfAsync(n, copiesCount: 2), "waybill-2", false))
        {
            _passportWaybillPrinted = true;
            NotifyPassportWizardChanged();
        }
    }

    /// <summary>Накладная: из кэша накладных ПВЗ или из ЭК5.</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task PrintWaybillAsync()
    {
        // The checklist mark is set only after a successful print, then the checklist is rebuilt.
        if (await PrintPdfAsync(n => _orderPrintCacheService.GetOrFetchWaybillAsync(n), "waybill", false))
        {
            _outboundWaybillPrinted = true;
            RefreshOutboundCoaching();
        }
    }

    /// <summary>Этикетка со штрихкодом заказа.</summary>
    [RelayCommand(CanExecute = nameof(CanPrintBarcode))]
    private async Task PrintBarcodeAsync()
    {
        // Passing true makes PrintPdfAsync set IsPrintingBarcode instead of IsPrinting.
        if (await PrintPdfAsync(n => _orderPrintService.GetOrderBarcodePdfAsync(n), "barcode", true))
        {
            _outboundBarcodePrinted = true;
            RefreshOutboundCoaching();
        }
    }

    /// <summary>
    /// Saves the PDF under the user's config folder (print\) and opens it in the system PDF
    /// viewer, from which it is printed. Returns false when it could not be fetched or opened.
    /// </summary>
    private async Task<bool> PrintPdfAsync(Func<string, Task<byte[]>> fetch, string kind, bool isBarcode)
    {
        // Returns false at once when there is no order, without touching the busy flags.
        if (Order is null)
        {
            return false;
        }

        // The number is captured so that the fetch, file name and log all use the same order, even
        // if Order changes during the await.
        var orderNumber = Order.OrderNumber;
        // Exactly one of the two busy flags is set, according to the kind; both block CanPrint.
        IsPrinting = !isBarcode;
        IsPrintingBarcode = isBarcode;
        try
        {
            var pdf = await fetch(orderNumber);
            var directory = Path.Combine(UserConfigStore.ConfigDirectory, "print");
            Directory.CreateDirectory(directory);
            // A timestamp to the second goes into the name, so repeated prints of the same order
            // in different seconds do not overwrite each other. Example:
            // barcode-1234-<timestamp>.pdf.
            var path = Path.Combine(directory, $"{kind}-{orderNumber}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
            await File.WriteAllBytesAsync(path, pdf);
            // UseShellExecute is needed so the operating system opens the file with the program
            // associated with PDF files.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            AppLog.Info($"Print| {kind} order={orderNumber} file={path}");
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            _sessionRecovery.RequestRecovery();
        }
        catch (Exception ex)
        {
            // Any other failure is logged and shown in a dialog, and the method returns false, so
            // no checklist or wizard mark is set.
            AppLog.Warning($"Print| {kind} failed order={orderNumber}: {ex.Message}");
            TorrirelDialog.ShowError(Application.Current.MainWindow, "Печать", "Не удалось распечатать: " + ex.Message, "Закрыть");
        }
        finally
        {
            // Both flags are cleared on every exit path, which notifies and re-enables printing.
            IsPrinting = false;
            IsPrintingBarcode = false;
        }

        return false;
    }

    /// <summary>
    /// Each checklist confirmation can be made once per order; its CanExecute turns false after the
    /// mark is set.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmOutboundWaybillGiven))]
    private void ConfirmOutboundWaybillGiven()
    {
        _outboundWaybillGivenToSender = true;
        RefreshOutboundCoaching();
        OnPropertyChanged(nameof(CanConfirmOutboundWaybillGiven));
    }

    [RelayCommand(CanExecute = nameof(CanConfirmOutboundTrackingTold))]
    private void ConfirmOutboundTrackingTold()
    {
        _outboundTrackingTold = true;
        RefreshOutboundCoaching();
        OnPropertyChanged(nameof(CanConfirmOutboundTrackingTold));
    }

    /// <summary>
    /// Назад — на склад или к созданию заказа, откуда открыта карточка; открытую со сканирования —
    /// закрыть.
    /// </summary>
    [RelayCommand]
    private void LeaveCard()
    {
        // Without a recorded return page the card goes back to scanning.
        _navigation.NavigateTo(_navigation.OrderCardReturnPage ?? NavigationPage.Scan);
        _shell.RefreshCurrentView();
    }

    /// <summary>
    /// Has no CanExecute and is also called from IssueAsync. A failure goes into StatusMessage,
    /// replacing any success message already there.
    /// </summary>
    [RelayCommand]
    private async Task RemoveFromFittingAsync()
    {
        if (Order is null)
        {
            return;
        }

        try
        {
            await _fittingOrderService.RemoveAsync(Order.OrderNumber);
            await _sidebar.RefreshFittingOrdersAsync();
            await RefreshFittingPresenceAsync();
        }
        catch (UnauthorizedAccessException)
        {
            _sessionRecovery.RequestRecovery();
        }
        catch (Exception ex)
        {
            StatusMessage = "Не удалось убрать заказ с примерки: " + ex.Message;
        }
    }

    /// <summary>
    /// Выдать заказ в ЭК5. Если после выдачи остаётся наложенный платёж, карточка переходит в
    /// оплату на стойке, иначе заказ снимается с примерки.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanIssue))]
    private async Task IssueAsync()
    {
        if (Order is null)
        {
            return;
        }

        // Setting this blocks printing, refresh, payment and a second issue until the finally
        // block runs.
        IsIssuing = true;
        try
        {
            var result = await _issueService.IssueAsync(Order);
            // A failed issue shows the service's message, or a default one, and returns; the
            // finally block still clears the busy flag and rebuilds the notices.
            if (!result.Success)
            {
                StatusMessage = result.ErrorMessage ?? "Не удалось выдать заказ";
                AppLog.Warning($"Issue| failed order={Order.OrderNumber}: {StatusMessage}");
                TorrirelDialog.ShowError(Application.Current.MainWindow, "Выдача", StatusMessage, "Закрыть");
                return;
            }

            StatusMessage = result.Message ?? "Заказ выдан";
            AppLog.Info($"Issue| ok order={Order.OrderNumber}");
            // When the reload finds nothing, the card marks the order locally with the handed-over
            // status instead of leaving the old one.
            if (await FetchAndApplyOrderDetailsAsync() is null)
            {
                Order = Order.WithStatus("Вручен");
            }

            // A payment still due after the hand-over is re-read; the COD check then marks the
            // order as pending desk payment.
            if (PaymentInfoStatus == PaymentInfoStatus.PaymentRequired)
            {
                await LoadPaymentInfoAsync("after_issue");
            }

            // An order left in cash-on-delivery mode stays on fitting until paid; any other issued
            // order is removed from it.
            if (!_codDeskPaymentPending)
            {
                await RemoveFromFittingAsync();
            }
        }
        catch (UnauthorizedAccessException)
        {
            _sessionRecovery.RequestRecovery();
        }
        catch (Exception ex)
        {
            StatusMessage = "Не удалось выдать заказ: " + ex.Message;
            AppLog.Warning($"Issue| exception order={Order.OrderNumber}: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including the early return on failure, so the card never stays
            // stuck in the issuing state.
            IsIssuing = false;
            UpdateManagerNotices();
        }
    }

    /// <summary>Перечитать заказ из ЭК5 и заново проверить оплату получателя или долг отправителя.</summary>
    [RelayCommand(CanExecute = nameof(CanRefreshPaymentInfo))]
    private async Task RefreshPaymentInfoAsync()
    {
        // IsRefreshing covers only the details reload. The payment read below sets its own loading
        // flag after IsRefreshing is already cleared.
        IsRefreshing = true;
        try
        {
            await FetchAndApplyOrderDetailsAsync();
        }
        catch (UnauthorizedAccessException)
        {
            // An authorization failure skips the payment read; any other error is only logged, and
            // the payment is still read again.
            _sessionRecovery.RequestRecovery();
            return;
        }
        catch (Exception ex)
        {
            AppLog.Warning($"Order| refresh failed order={Order?.OrderNumber}: {ex.Message}");
        }
        finally
        {
            IsRefreshing = false;
        }

        await ReloadPaymentAsync("manual_refresh");
    }

    /// <summary>
    /// Перечитать долг отправителя или оплату получателя. Наложенный платёж после вручения,
    /// оплаченный на стойке или в приложении, закрывает карточку.
    /// </summary>
    private async Task ReloadPaymentAsync(string reason)
    {
        // The same choice as InitializeAsync: the sender's debt when collecting from the sender,
        // otherwise the recipient payment.
        if (CanCollectSenderPayment)
        {
            await LoadPaymentDebtAsync(reason);
        }
        else
        {
            await LoadPaymentInfoAsync(reason);
        }

        // A confirmed payment lets TryLeaveAfterCodDeskPaymentAsync close the card.
        if (PaymentInfoStatus == PaymentInfoStatus.Paid)
        {
            await TryLeaveAfterCodDeskPaymentAsync();
        }
    }

    /// <summary>Оплата получателя (moneyToReceive); долг после вручения переводит карточку в оплату НП на стойке.</summary>
    private Task LoadPaymentInfoAsync(string reason) => LoadPaymentAsync("info", reason, async () =>
    {
        // Order is non-null here because LoadPaymentAsync returns before calling this when there
        // is no order.
        ApplyPaymentInfo(await _paymentInfoService.GetAsync(Order!.OrderNumber, null));
        // Example: an order in a final status that still owes 300 switches to desk collection; one
        // that owes 0 or is Paid stays as it is.
        if (ShouldCheckCodPaymentAfterIssue && PaymentInfoStatus == PaymentInfoStatus.PaymentRequired && Order.AmountDue is > 0)
        {
            // The flag is set first, so the mode flags already read cash-on-delivery when the
            // Order change below raises them. The mark is then saved to fitting and the sidebar is
            // refreshed.
            _codDeskPaymentPending = true;
            Order = Order.WithFittingKind(FittingOrderKind.CodPaymentPending);
            await _fittingOrderService.MarkCodPaymentPendingAsync(Order);
            await _sidebar.RefreshFittingOrdersAsync();
            await RefreshFittingPresenceAsync();
        }
    });

    /// <summary>Долг отправителя по заказу.</summary>
    private Task LoadPaymentDebtAsync(string reason) => LoadPaymentAsync("debt", reason, async () =>
        ApplyPaymentDebt(await _paymentDebtService.GetAsync(Order!.OrderNumber)));

    /// <summary>
    /// Wraps one payment read. It sets the loading flag and rebuilds the notices before the read,
    /// logs the outcome, and always clears the flag and rebuilds the notices afterwards.
    /// </summary>
    private async Task LoadPaymentAsync(string kind, string reason, Func<Task> load)
    {
        if (Order is null)
        {
            return;
        }

        IsPaymentInfoLoading = true;
        UpdateManagerNotices();
        try
        {
            await load();
            AppLog.Info($"Payment| {kind} {reason} order={Order.OrderNumber} status={PaymentInfoStatus}");
        }
        catch (UnauthorizedAccessException)
        {
            _sessionRecovery.RequestRecovery();
        }
        catch (Exception ex)
        {
            // Any non-authorization failure becomes Unavailable with a fixed notice; an
            // authorization failure only requests recovery and leaves the status as it was.
            AppLog.Warning($"Payment| {kind} {reason} failed order={Order.OrderNumber}: {ex.Message}");
            PaymentInfoNotice = "Не удалось проверить оплату";
            PaymentInfoStatus = PaymentInfoStatus.Unavailable;
        }
        finally
        {
            IsPaymentInfoLoading = false;
            UpdateManagerNotices();
        }
    }

    /// <summary>
    /// The hand-over flag is copied before the status, so the notifications raised by the status
    /// change already see it.
    /// </summary>
    private void ApplyPaymentInfo(PaymentInfoResult result)
    {
        _requiresHandOverBeforeDeskPayment = result.RequiresHandOverBeforeDeskPayment;
        ApplyPaymentStatus(result.Status, result.TotalAtDelivery, result.PrimaryMessage);
    }

    /// <summary>
    /// Sender debt results do not touch the hand-over flag.
    /// </summary>
    private void ApplyPaymentDebt(PaymentDebtResult result) =>
        ApplyPaymentStatus(result.Status, result.ForPayment, result.PrimaryMessage);

    /// <summary>
    /// A debt replaces the order's amount with the one EK5 gives; EK5's text is kept as the notice
    /// only when the payment could not be checked.
    /// </summary>
    private void ApplyPaymentStatus(PaymentInfoStatus status, decimal amount, string? message)
    {
        // Example: PaymentRequired with amount 350 sets Order.AmountDue to 350. Paid leaves the
        // amount as it was. The order is replaced before the status, so the status change sees the
        // new amount.
        if (status == PaymentInfoStatus.PaymentRequired && Order is not null)
        {
            Order = Order.WithAmountDue(amount);
        }

        PaymentInfoNotice = status is PaymentInfoStatus.Unavailable or PaymentInfoStatus.Unknown ? message : null;
        PaymentInfoStatus = status;
    }
}
