/*
 * Holds the state of a multi-step order-creation wizard: fifteen injected services, bound
 * collections for suggestions, tariffs, extras and cart lines, and the current phase and scenario.
 * Phase and Scenario are generated by the toolkit from their backing fields. Changing either one
 * raises change notifications for the derived display properties listed on it, so the view
 * re-reads visibility, titles and hints from that single value. A change of Phase also re-queries
 * the GoNext, GoBack and FinishConsultation commands, and the GoNext rule is CanGoNext: a switch
 * over the phase that checks only the inputs of that step.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace QualaTec.App.ViewModels;

/// <summary>Мастер создания заявки из источника звонка.</summary>
public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// Dependencies are set once by the constructor and never replaced, so every part of this
    /// partial class shares the same service instances.
    /// </summary>
    private readonly ILocalityService _locality;
    private readonly IOrderTariffQuoteService _tariffQuotes;
    private readonly IOrderCalculationService _orderCalculation;
    private readonly IContragentAutocompleteService _contragents;
    private readonly IContragentCreateService _contragentCreate;
    private readonly IOfficeAutocompleteService _offices;
    private readonly IOrderCreateService _orderCreate;
    private readonly IOrderService _orderService;
    private readonly IEk5AuthService _auth;
    private readonly ISessionRecoveryService _sessionRecovery;
    private readonly IPopularCityService _popularCities;
    private readonly IPopularPackageDescriptionService _popularPackageDescriptions;
    private readonly ICreateOrderDraftService _drafts;
    private readonly INavigationService _navigation;
    private readonly ShellViewModel _shell;

    /// <summary>
    /// Starts at the enum's default value, because the constructor does not assign it.
    /// </summary>
    private OrderPayerKind _payerKind;
    /// <summary>
    /// Each asynchronous operation has its own nullable source, so cancelling one source leaves the
    /// others untouched; all are null until first assigned.
    /// </summary>
    private CancellationTokenSource? _citySearchCts;
    private CancellationTokenSource? _tariffLoadCts;
    private CancellationTokenSource? _insuranceCalcCts;
    private CancellationTokenSource? _contragentSearchCts;
    private CancellationTokenSource? _draftSaveCts;
    private CancellationTokenSource? _createOrderCts;
    /// <summary>
    /// These flags start false because the constructor does not set them.
    /// </summary>
    private bool _senderContextLoaded;
    private bool _isRestoringDraft;
    private bool _draftInitialized;
    private bool _suppressPartyPhoneReset;
    private bool _suppressPickupOfficeQuerySearch;
    private bool _suppressCityQuerySearch;
    /// <summary>
    /// Both start null, because the constructor does not set them.
    /// </summary>
    private string? _blockedCreateFingerprint;
    private string? _blockedCreateMessage;
    /// <summary>
    /// Starts as an empty list rather than null, so code can enumerate it before any tariffs are
    /// loaded.
    /// </summary>
    private List<OrderTariffQuoteOption> _allLoadedTariffs = [];
    /// <summary>
    /// Also starts empty rather than null, for the same reason.
    /// </summary>
    private IReadOnlyList<OrderCalculationExtraLine> _tariffExtraLines = [];
    private CancellationTokenSource? _offerSpeakCts;
    private CancellationTokenSource? _packagingRecalcCts;
    private CancellationTokenSource? _pickupOfficeSearchCts;
    private bool _packagingRecalcSuppress;
    /// <summary>
    /// These pending values start null or false until assigned elsewhere in the class.
    /// </summary>
    private string? _pendingDraftDeclaredCost;
    private IReadOnlyList<CreateOrderDraftExtraSelection>? _pendingDraftExtras;
    private bool _pendingDraftNeedsExtrasRecalc;
    /// <summary>
    /// Keys are compared ordinally, meaning by exact character codes, so the comparison is
    /// case-sensitive and ignores culture; for example, "Ab" and "ab" are two separate entries.
    /// </summary>
    private readonly Dictionary<string, decimal> _offerSpeakCosts = new(StringComparer.Ordinal);
    /// <summary>
    /// Both digit buffers start as empty strings rather than null, so string operations on them
    /// need no null check.
    /// </summary>
    private string _partySenderPhoneDigits = string.Empty;
    private string _partyReceiverPhoneDigits = string.Empty;

    /// <summary>Подсказки городов получателя по введённому тексту.</summary>
    public ObservableCollection<LocalityCitySuggestion> CitySuggestions { get; } = [];

    /// <summary>Частые города этого офиса (чипы на шаге «Куда едет»).</summary>
    public ObservableCollection<LocalityCitySuggestion> PopularCities { get; } = [];

    /// <summary>Частые описания вложения (чипы на шаге «Что к отправке»).</summary>
    public ObservableCollection<PopularPackageDescription> PopularPackageDescriptions { get; } = [];

    /// <summary>Тарифы после фильтра, которые видит оператор.</summary>
    public ObservableCollection<OrderTariffQuoteOption> AvailableTariffs { get; } = [];

    /// <summary>Доп. услуги упаковки выбранного тарифа и их отфильтрованный поиском список.</summary>
    public ObservableCollection<CreateOrderExtraServiceItem> PackagingExtraServices { get; } = [];

    /// <summary>
    /// This is a separate instance from PackagingExtraServices. Clearing or refilling it leaves the
    /// full list of packaging extras as it is.
    /// </summary>
    public ObservableCollection<CreateOrderExtraServiceItem> FilteredPackagingExtraServices { get; } = [];

    /// <summary>Строки доп. услуг в корзине.</summary>
    public ObservableCollection<CreateOrderCartExtraLine> CartExtraLines { get; } = [];

    /// <summary>Найденные в ЭК5 контрагенты по телефону отправителя и получателя.</summary>
    public ObservableCollection<ContragentSuggestion> SenderContragentSuggestions { get; } = [];

    /// <summary>
    /// This is kept apart from the sender list, so results for one party never overwrite the
    /// suggestions shown for the other.
    /// </summary>
    public ObservableCollection<ContragentSuggestion> ReceiverContragentSuggestions { get; } = [];

    /// <summary>Пункты выдачи в городе получателя по запросу.</summary>
    public ObservableCollection<OfficeSuggestion> PickupOfficeSuggestions { get; } = [];

    /// <summary>
    /// The constructor only stores the arguments, and the order of assignment does not matter. It
    /// makes no service calls and checks no arguments, so a new instance starts in ChooseScenario
    /// with the Order scenario and every collection empty.
    /// </summary>
    public CreateOrderViewModel(
        ILocalityService locality,
        IOrderTariffQuoteService tariffQuotes,
        IOrderCalculationService orderCalculation,
        IContragentAutocompleteService contragents,
        IContragentCreateService contragentCreate,
        IOfficeAutocompleteService offices,
        IOrderCreateService orderCreate,
        IOrderService orderService,
        IEk5AuthService auth,
        ISessionRecoveryService sessionRecovery,
        IPopularCityService popularCities,
        IPopularPackageDescriptionService popularPackageDescriptions,
        ICreateOrderDraftService drafts,
        INavigationService navigation,
        ShellViewModel shell)
    {
        // Each parameter goes into the field of the same role. Reordering these lines has no
        // effect, because none of the assignments reads another field.
        _locality = locality;
        _tariffQuotes = tariffQuotes;
        _orderCalculation = orderCalculation;
        _contragents = contragents;
        _contragentCreate = contragentCreate;
        _offices = offices;
        _orderCreate = orderCreate;
        _orderService = orderService;
        _popularCities = popularCities;
        _popularPackageDescriptions = popularPackageDescriptions;
        _drafts = drafts;
        _auth = auth;
        _sessionRecovery = sessionRecovery;
        _navigation = navigation;
        _shell = shell;
    }

    /// <summary>
    /// The toolkit generates Phase from this field. Setting Phase to a different value raises
    /// PropertyChanged for Phase and for every name listed here, and re-queries CanExecute on the
    /// three commands. A new property that depends on Phase must be added to this list, or the view
    /// will keep showing its old value. For example, moving from MeasureEstimate to DestinationCity
    /// re-evaluates GoNext, which is then enabled only when HasReceiverCity is true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PhaseTitle))]
    [NotifyPropertyChangedFor(nameof(PhaseInstruction))]
    [NotifyPropertyChangedFor(nameof(LinearProgress))]
    [NotifyPropertyChangedFor(nameof(ShowLinearProgress))]
    [NotifyPropertyChangedFor(nameof(ShowChooseScenario))]
    [NotifyPropertyChangedFor(nameof(ShowQualify))]
    [NotifyPropertyChangedFor(nameof(ShowBlockedContract))]
    [NotifyPropertyChangedFor(nameof(ShowBusinessLead))]
    [NotifyPropertyChangedFor(nameof(ShowSafetyRefuse))]
    [NotifyPropertyChangedFor(nameof(ShowPopularPackageDescriptions))]
    [NotifyPropertyChangedFor(nameof(ShowSafetyRestrictions))]
    [NotifyPropertyChangedFor(nameof(ShowMeasureEstimate))]
    [NotifyPropertyChangedFor(nameof(ShowDestinationCity))]
    [NotifyPropertyChangedFor(nameof(ShowPopularCities))]
    [NotifyPropertyChangedFor(nameof(ShowTariff))]
    [NotifyPropertyChangedFor(nameof(ShowPackaging))]
    [NotifyPropertyChangedFor(nameof(ShowConfirmMeasuresInsurance))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingEditableMeasures))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingPosylochkaMeasures))]
    [NotifyPropertyChangedFor(nameof(ShowWideWizardLayout))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingInsuranceStatus))]
    [NotifyPropertyChangedFor(nameof(ShowUpsell))]
    [NotifyPropertyChangedFor(nameof(ShowSenderByPhone))]
    [NotifyPropertyChangedFor(nameof(ShowReceiverByPhone))]
    [NotifyPropertyChangedFor(nameof(ShowFinalize))]
    [NotifyPropertyChangedFor(nameof(ShowLinearNav))]
    [NotifyPropertyChangedFor(nameof(ShowWizardActionBar))]
    [NotifyPropertyChangedFor(nameof(ShowBack))]
    [NotifyPropertyChangedFor(nameof(ShowRefuseButton))]
    [NotifyPropertyChangedFor(nameof(ShowFinishConsultationButton))]
    [NotifyPropertyChangedFor(nameof(ShowCreateOrderTrackChecks))]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    [NotifyPropertyChangedFor(nameof(WizardModeSubtitle))]
    [NotifyPropertyChangedFor(nameof(ShowTariffOfferAlerts))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsSummary))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsDialogBody))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(MagistralExpressHiddenBanner))]
    [NotifyPropertyChangedFor(nameof(ShowMagistralExpressHiddenBanner))]
    [NotifyPropertyChangedFor(nameof(DominatedExpressWarehouseHiddenBanner))]
    [NotifyPropertyChangedFor(nameof(ShowDominatedExpressWarehouseHiddenBanner))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(TariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowTariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowDeclaredCostFloorHint))]
    [NotifyPropertyChangedFor(nameof(ShowConsultationNudge))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    [NotifyCanExecuteChangedFor(nameof(FinishConsultationCommand))]
    private CreateOrderPhase _phase = CreateOrderPhase.ChooseScenario;

    /// <summary>
    /// The toolkit generates Scenario from this field, with Order as the default. Changing it
    /// notifies only the properties listed here and re-queries no command. Any command state that
    /// depends on the scenario is therefore refreshed only when a later Phase change re-queries
    /// that command. In ConfirmMeasuresInsurance, for example, GoNext stays disabled when
    /// OfferInsurance is false and the decline reason is blank, even if the measures and the
    /// declared cost are valid.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOrderScenario))]
    [NotifyPropertyChangedFor(nameof(IsConsultationScenario))]
    [NotifyPropertyChangedFor(nameof(ShowConsultationNudge))]
    [NotifyPropertyChangedFor(nameof(WizardModeSubtitle))]
    [NotifyPropertyChangedFor(nameof(ShowCreateOrderTrackChecks))]
    [NotifyPropertyChangedFor(nameof(ShowTariffOfferAlerts))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsSummary))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsDialogBody))]
    private CreateOrderScenarioKind _scenario = CreateOrderScenarioKind.Order;

    /// <summary>
    /// Next is enabled only by the rule for the current linear phase. ChooseScenario, QualifySender,
    /// BlockedHasContract and BusinessLead move on through their own commands, and Upsell is never
    /// shown (OnPhaseChanged passes it on to SenderByPhone); they return false.
    /// </summary>
    private bool CanGoNext() => Phase switch
    {
        CreateOrderPhase.SafetyRefuse =>
            ForbiddenCargoChecked && CreateOrderWizard.HasPackageDescription(PackageDescription),
        CreateOrderPhase.SafetyRestrictions =>
            DangerousGoodsChoice != CreateOrderDangerousGoodsChoice.Unspecified,
        CreateOrderPhase.MeasureEstimate =>
            VisualEstimateDone && ParsedEstimatedWeightKg is not null,
        CreateOrderPhase.DestinationCity =>
            HasReceiverCity,
        CreateOrderPhase.TariffOffer =>
            TariffNextBlockedHint is null,
        CreateOrderPhase.PackagingCalc =>
            BrandedPackagingOffered,
        CreateOrderPhase.ConfirmMeasuresInsurance =>
            ExactMeasuresEntered
            && CanConfirmPackagingMeasures
            && !IsDeclaredCostBelowFloor()
            && (OfferInsurance || (ShowInsuranceDeclineReason && !string.IsNullOrWhiteSpace(InsuranceDeclineReason))),
        CreateOrderPhase.SenderByPhone =>
            CreateOrderWizard.IsSenderPartyReadyForCreate(PartySenderPhone, PartySenderResolvedFromSearch, PartySenderContragentId),
        CreateOrderPhase.ReceiverByPhone =>
            CreateOrderWizard.IsReceiverPartyReadyForCreate(PartyReceiverPhone, PartyReceiverResolvedFromSearch, PartyReceiverContragentId),
        CreateOrderPhase.FinalizeSummary =>
            FinalizeCreateBlockedHint is null && !IsCreatingOrder,
        _ => false,
    };
}
