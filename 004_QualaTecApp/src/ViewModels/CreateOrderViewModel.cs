using System.Diagnostics;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Checklist;
using QualaTec.Core.Ek0;
using QualaTec.Core.Orders;
using QualaTec.Core.Talking;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace QualaTec.App.ViewModels;

/// <summary>Мастер создания заявки из источника звонка (Полный сценарий QUESTION Setup 107).</summary>
public partial class CreateOrderViewModel : ObservableObject
{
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

    private OrderPayerKind _payerKind;
    private CancellationTokenSource? _citySearchCts;
    private CancellationTokenSource? _tariffLoadCts;
    private CancellationTokenSource? _insuranceCalcCts;
    private CancellationTokenSource? _contragentSearchCts;
    private CancellationTokenSource? _draftSaveCts;
    private CancellationTokenSource? _createOrderCts;
    private bool _senderContextLoaded;
    private bool _isRestoringDraft;
    private bool _draftInitialized;
    private bool _suppressPartyPhoneReset;
    private bool _suppressPickupOfficeQuerySearch;
    private bool _suppressCityQuerySearch;
    private string? _blockedCreateFingerprint;
    private string? _blockedCreateMessage;
    private List<OrderTariffQuoteOption> _allLoadedTariffs = [];
    private IReadOnlyList<OrderCalculationExtraLine>? _tariffExtraLines;
    private CancellationTokenSource? _offerSpeakCts;
    private CancellationTokenSource? _packagingRecalcCts;
    private CancellationTokenSource? _pickupOfficeSearchCts;
    private bool _packagingRecalcSuppress;
    private string? _pendingDraftDeclaredCost;
    private IReadOnlyList<CreateOrderDraftExtraSelection>? _pendingDraftExtras;
    private bool _pendingDraftNeedsExtrasRecalc;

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
        // The service holds a reference to this view model through the handler for as long as the
        // subscription lasts.
        _tariffQuotes.ConnectionAlertRequested += OnTariffConnectionAlertRequested;
        // The backing field is assigned directly, so no property-changed handlers run during
        // construction.
        _phone = _shell.Rec.LastDetectedPhoneE164;
    }

    /// <summary>
    /// Every property listed here depends on the phase and is re-raised on each phase change. A new
    /// phase-dependent property needs its own entry here, or the UI will not update.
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
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    [NotifyCanExecuteChangedFor(nameof(FinishConsultationCommand))]
    private CreateOrderPhase _phase = CreateOrderPhase.ChooseScenario;

    /// <summary>
    /// The scenario decides which Show* properties and command gates apply, so switching scenarios
    /// re-raises the tariff-alert texts.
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

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SenderIsPrivatePerson))]
    [NotifyPropertyChangedFor(nameof(IsPosylochkaTariffAvailable))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaUnavailableHint))]
    [NotifyPropertyChangedFor(nameof(PosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ShowTariffOfferAlerts))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsSummary))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsDialogBody))]
    private CreateOrderSenderKind _senderKind = CreateOrderSenderKind.Unknown;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FinishBusinessLeadCommand))]
    private bool _businessLeadPassed;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _forbiddenCargoChecked;

    /// <summary>
    /// Changing the dangerous-goods choice re-evaluates air restriction and express availability,
    /// as well as the Next gate.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(IsDangerousGoodsNone))]
    [NotifyPropertyChangedFor(nameof(IsDangerousGoodsClass9))]
    [NotifyPropertyChangedFor(nameof(AirTransportRestricted))]
    [NotifyPropertyChangedFor(nameof(AirRestrictionBanner))]
    [NotifyPropertyChangedFor(nameof(ShowAirRestrictionBanner))]
    [NotifyPropertyChangedFor(nameof(Class9SurchargeBanner))]
    [NotifyPropertyChangedFor(nameof(ShowClass9SurchargeBanner))]
    [NotifyPropertyChangedFor(nameof(ShowTariffOfferAlerts))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsSummary))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsDialogBody))]
    [NotifyPropertyChangedFor(nameof(IsExpressTariffAvailable))]
    [NotifyPropertyChangedFor(nameof(ShowExpressUnavailableHint))]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    private CreateOrderDangerousGoodsChoice _dangerousGoodsChoice = CreateOrderDangerousGoodsChoice.Unknown;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(AirTransportRestricted))]
    [NotifyPropertyChangedFor(nameof(AirRestrictionBanner))]
    [NotifyPropertyChangedFor(nameof(ShowAirRestrictionBanner))]
    [NotifyPropertyChangedFor(nameof(ShowTariffOfferAlerts))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsSummary))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsDialogBody))]
    [NotifyPropertyChangedFor(nameof(IsExpressTariffAvailable))]
    [NotifyPropertyChangedFor(nameof(ShowExpressUnavailableHint))]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    private bool _unpackagedFood;

    /// <summary>
    /// Every tariff-dependent measure, banner and finalize flag is listed here, so changing the
    /// tariff refreshes them all together.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(IsExpressSelected))]
    [NotifyPropertyChangedFor(nameof(IsEconomySelected))]
    [NotifyPropertyChangedFor(nameof(IsPickupSelected))]
    [NotifyPropertyChangedFor(nameof(IsPosylochkaSelected))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingEditableMeasures))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingPosylochkaMeasures))]
    [NotifyPropertyChangedFor(nameof(PackagingConfirmMeasuresLabel))]
    [NotifyPropertyChangedFor(nameof(PackagingMeasuresHint))]
    [NotifyPropertyChangedFor(nameof(PackagingExceedsPosylochkaLimits))]
    [NotifyPropertyChangedFor(nameof(PackagingPosylochkaOverflowBanner))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingPosylochkaOverflow))]
    [NotifyPropertyChangedFor(nameof(CanConfirmPackagingMeasures))]
    [NotifyPropertyChangedFor(nameof(PackagingMeasuresSummary))]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    [NotifyPropertyChangedFor(nameof(ShowApproximatePrice))]
    [NotifyPropertyChangedFor(nameof(FinalizeNeedsDoorAddress))]
    [NotifyPropertyChangedFor(nameof(FinalizeNeedsPickupOffice))]
    private CreateOrderTariffChoice _selectedTariff = CreateOrderTariffChoice.Unknown;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(TariffCoachingComplete))]
    [NotifyPropertyChangedFor(nameof(ShowTariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(TariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    private bool _offeredDoorFirst;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(TariffCoachingComplete))]
    [NotifyPropertyChangedFor(nameof(ShowTariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(TariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    private bool _namedTariffOptionsWithPrice;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(TariffCoachingComplete))]
    [NotifyPropertyChangedFor(nameof(ShowTariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(TariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    private bool _emphasizedSpeedAndMode;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(ShowTariffChoices))]
    [NotifyPropertyChangedFor(nameof(ShowApproximatePrice))]
    private bool _visualEstimateDone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaFitBanner))]
    private string? _selectedPackagePresetCode;

    /// <summary>
    /// The delivery cost feeds the cart total and each breakdown label, and all of them are
    /// re-raised on change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTariffCostLabel))]
    [NotifyPropertyChangedFor(nameof(TariffInsuranceBreakdownLabel))]
    [NotifyPropertyChangedFor(nameof(ShowTariffInsuranceBreakdown))]
    [NotifyPropertyChangedFor(nameof(CartTotalLabel))]
    [NotifyPropertyChangedFor(nameof(CartDeliveryLine))]
    [NotifyPropertyChangedFor(nameof(CartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartInsuranceLine))]
    private decimal _selectedDeliveryCost;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTariffCostLabel))]
    [NotifyPropertyChangedFor(nameof(TariffInsuranceBreakdownLabel))]
    [NotifyPropertyChangedFor(nameof(ShowTariffInsuranceBreakdown))]
    [NotifyPropertyChangedFor(nameof(CartTotalLabel))]
    [NotifyPropertyChangedFor(nameof(CartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(PackagingInsuranceStatusText))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingInsuranceStatus))]
    [NotifyPropertyChangedFor(nameof(OfferInsuranceCheckLabel))]
    [NotifyPropertyChangedFor(nameof(ShowInsuranceDeclineReason))]
    [NotifyPropertyChangedFor(nameof(DeclaredCostFloorHint))]
    [NotifyPropertyChangedFor(nameof(ShowDeclaredCostFloorHint))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private OrderInsuranceQuote? _tariffInsuranceQuote;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTariffCostLabel))]
    [NotifyPropertyChangedFor(nameof(TariffInsuranceBreakdownLabel))]
    [NotifyPropertyChangedFor(nameof(ShowTariffInsuranceBreakdown))]
    [NotifyPropertyChangedFor(nameof(CartTotalLabel))]
    [NotifyPropertyChangedFor(nameof(CartBoxLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartBoxLine))]
    private OrderPackageBoxQuote? _tariffMandatoryBox;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTariffCostLabel))]
    [NotifyPropertyChangedFor(nameof(CartTotalLabel))]
    private decimal? _tariffCalculationTotalCost;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTariffCostLabel))]
    [NotifyPropertyChangedFor(nameof(TariffInsuranceBreakdownLabel))]
    [NotifyPropertyChangedFor(nameof(ShowTariffInsuranceBreakdown))]
    [NotifyPropertyChangedFor(nameof(CartTotalLabel))]
    [NotifyPropertyChangedFor(nameof(CartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(PackagingInsuranceStatusText))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingInsuranceStatus))]
    private bool _isLoadingInsuranceQuote;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TariffInsuranceBreakdownLabel))]
    [NotifyPropertyChangedFor(nameof(ShowTariffInsuranceBreakdown))]
    [NotifyPropertyChangedFor(nameof(CartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(PackagingInsuranceStatusText))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingInsuranceStatus))]
    private bool _insuranceQuoteFailed;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _brandedPackagingOffered;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _exactMeasuresEntered;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    [NotifyPropertyChangedFor(nameof(ShowInsuranceDeclineReason))]
    [NotifyPropertyChangedFor(nameof(CartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(PackagingInsuranceStatusText))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingInsuranceStatus))]
    [NotifyPropertyChangedFor(nameof(OfferInsuranceCheckLabel))]
    private bool _offerInsurance;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    private bool _offerSms;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    private bool _offerSignaturePhoto;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    private bool _offerInventory;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(ShowSenderCreateForm))]
    [NotifyPropertyChangedFor(nameof(ShowSenderFoundCard))]
    [NotifyPropertyChangedFor(nameof(PartySenderSearchHint))]
    private bool _partySenderResolvedFromSearch;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(ShowSenderCreateForm))]
    [NotifyPropertyChangedFor(nameof(ShowSenderFoundCard))]
    [NotifyPropertyChangedFor(nameof(PartySenderSearchHint))]
    private bool _partySenderSearchDone;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateReceiverContragentCommand))]
    [NotifyPropertyChangedFor(nameof(ShowReceiverCreateForm))]
    [NotifyPropertyChangedFor(nameof(ShowReceiverFoundCard))]
    [NotifyPropertyChangedFor(nameof(PartyReceiverSearchHint))]
    private bool _partyReceiverResolvedFromSearch;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateReceiverContragentCommand))]
    [NotifyPropertyChangedFor(nameof(ShowReceiverCreateForm))]
    [NotifyPropertyChangedFor(nameof(ShowReceiverFoundCard))]
    [NotifyPropertyChangedFor(nameof(PartyReceiverSearchHint))]
    private bool _partyReceiverSearchDone;

    [ObservableProperty]
    private string? _partySenderContragentId;

    [ObservableProperty]
    private string? _partyReceiverContragentId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PartySenderSearchHint))]
    [NotifyPropertyChangedFor(nameof(PartyReceiverSearchHint))]
    [NotifyCanExecuteChangedFor(nameof(SearchSenderPartyCommand))]
    [NotifyCanExecuteChangedFor(nameof(SearchReceiverPartyCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateReceiverContragentCommand))]
    private bool _isSearchingContragent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PartyReceiverSearchHint))]
    [NotifyCanExecuteChangedFor(nameof(SearchSenderPartyCommand))]
    [NotifyCanExecuteChangedFor(nameof(SearchReceiverPartyCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateReceiverContragentCommand))]
    private bool _isCreatingContragent;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    private bool _businessCardOffered;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _isCreatingOrder;

    [ObservableProperty]
    private string? _senderOfficeUuid;

    [ObservableProperty]
    private string? _senderOfficeCode;

    [ObservableProperty]
    private string? _senderCityUuid;

    [ObservableProperty]
    private string? _senderCityName;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(HasReceiverCity))]
    [NotifyPropertyChangedFor(nameof(ShowTariffChoices))]
    [NotifyPropertyChangedFor(nameof(ShowApproximatePrice))]
    [NotifyPropertyChangedFor(nameof(ShowClearReceiverCity))]
    [NotifyPropertyChangedFor(nameof(PickupOfficeSearchHint))]
    private string? _receiverCityUuid;

    [ObservableProperty]
    private bool _isCitySearching;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCitySuggestions))]
    private bool _showCitySuggestionList;

    [ObservableProperty]
    private bool _isLoadingTariffs;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTariffFilterAll))]
    [NotifyPropertyChangedFor(nameof(IsTariffFilterExpressDoor))]
    [NotifyPropertyChangedFor(nameof(IsTariffFilterEconomyDoor))]
    [NotifyPropertyChangedFor(nameof(IsTariffFilterPickup))]
    [NotifyPropertyChangedFor(nameof(FilteredTariffsCountLabel))]
    private CreateOrderTariffListFilter _tariffListFilter = CreateOrderTariffListFilter.All;

    /// <summary>
    /// The Ek5 tariff code gates Next on the tariff phase through HasSelectedEk5Tariff.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(HasSelectedEk5Tariff))]
    [NotifyPropertyChangedFor(nameof(ShowApproximatePrice))]
    [NotifyPropertyChangedFor(nameof(CartTariffLine))]
    [NotifyPropertyChangedFor(nameof(CartTotalLabel))]
    [NotifyPropertyChangedFor(nameof(CartDeliveryLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartDeliveryLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartBoxLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(FinalizeNeedsDoorAddress))]
    [NotifyPropertyChangedFor(nameof(FinalizeNeedsPickupOffice))]
    [NotifyPropertyChangedFor(nameof(ShowTariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(TariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    private string? _selectedEk5TariffCode;

    [ObservableProperty]
    private string? _selectedEk5TariffModeCode;

    [ObservableProperty]
    private string? _selectedEk5GeneralServiceId;

    /// <summary>4-значный EK4-код города получателя — Postamat и Delivery требуют именно его. Заполняется параллельно с ReceiverCityUuid.</summary>
    [ObservableProperty]
    private string? _receiverCityEk4Code;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(ShowClearPickupOffice))]
    [NotifyPropertyChangedFor(nameof(ShowPickupOfficeSelectedCard))]
    [NotifyPropertyChangedFor(nameof(PickupOfficeSearchHint))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    private string? _finalizePickupOfficeUuid;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PickupOfficeSearchHint))]
    private bool _isSearchingPickupOffice;


    /// <summary>Размер посылки из шага 2 (кубатура) в граммы для расчёта тарифа.</summary>
    private decimal PackageWeightGrams => OrderCalculationMapper.ResolveWeightGrams(MeasurementsEditor);

    /// <summary>Повысить до 2 кг только при оплате получателем / по коду (строгий порог > 2 кг).</summary>
    private decimal EffectivePackageWeightForPosylochkaGrams()
    {
        // A third-party payer choice uses the raw package weight. Only the other payer paths go
        // through EffectivePostamatWeightGrams, which can raise it.
        if (CartPaymentPayerPolicy.IsThirdPartyPayerChoice(PayerMode, PayerThirdEk5ContragentUuid))
            return PackageWeightGrams;
        return CartPaymentPayerPolicy.EffectivePostamatWeightGrams(
            PackageWeightGrams,
            PosylochkaCoachingPolicy.CustomerPaysToChosenOrFallback(
                WantPayOnlineNow,
                CheckPaymentOverCommunicationAllowed,
                ExpectReceiverToPayForDelivery));
    }

    /// <summary>Частичная полоса по лимитам посылочки (вес / габариты), ориентир §72.1.</summary>
    public string? PosylochkaFitBanner =>
        ShowTariffOfferAlerts
            ? null
            : CreateOrderTariffQuoteConnectionNarrative.PosylochkaPriceCannotBeMet;

    /// <summary>Показывать полосу по лимитам только на ориентировочном сценарии без 107.9–107.11.</summary>
    public bool ShowPosylochkaFitBanner =>
        !string.IsNullOrWhiteSpace(PosylochkaFitBanner)
        && !ShowTariffOfferAlerts
        && Phase == CreateOrderPhase.GetTariffAndNotifyCustomer;

    /// <summary>
    /// A private-person sender is complete at once. A legal entity is complete only once a sender
    /// office is set.
    /// </summary>
    private bool IsSenderCompleted =>
        SenderKind == CreateOrderSenderKind.PrivatePerson
        || (SenderKind == CreateOrderSenderKind.LegalEntity && SenderOfficeUuid is not null);

    /// <summary>
    /// The footnote appears only for the Class9Batteries choice and is null otherwise.
    /// </summary>
    private string? TransferPolicyFootnoteSender =>
        DangerousGoodsChoice == CreateOrderDangerousGoodsChoice.Class9Batteries ? Class9BatteriesNoticeShort : null;

    /// <summary>
    /// This footnote needs both the Class9Batteries choice and the three-layer packaging rule to
    /// hold. Otherwise it is null.
    /// </summary>
    private string? CustomsPackagingFootnote =>
        DangerousGoodsChoice == CreateOrderDangerousGoodsChoice.Class9Batteries
        && CreateOrderDangerousGoodsPolicy.MustChooseThreeLayerBubbleInSixLayerFilm(DangerousGoodsChoice)
            ? CartClass9PackagingPhraseShort
            : null;

    public void StartNew()
    {
        // Both flags are cleared first, so that a skipped start (session recovery) leaves the
        // wizard uninitialized rather than half-initialized.
        _draftInitialized = false;
        _isRestoringDraft = false;

        // During session recovery no draft is loaded and no state is reset, so recovery stays in
        // charge of the wizard state.
        if (_sessionRecovery.IsRecoveryActive)
        {
            CrmSessionLog.Info("order.wizard.draft", "StartNew skipped — идёт восстановление сессии");
            return;
        }

        // A saved navigation draft takes priority over a fresh start. When it restores, the field
        // resets below are skipped entirely.
        if (_navigation.TryLoadSaved(out var draft) && draft is not null)
        {
            if (RestoreFromDraft(draft))
            {
                _draftInitialized = true;
                _ = RefreshPopularCitiesUiAsync();
                return;
            }

            // A draft that fails to restore is cleared without awaiting it, and the method falls
            // through to a fresh start.
            _ = _drafts.ClearAsync();
        }

        CrmSessionLog.Info("order.wizard.draft", "StartNew → фаза выбора сценария CGO (без name-dialog)");

        // The client session is reset before the fields are reset, so the checks do not carry over
        // from the previous call.
        CreateOrderCheckService.ResetClientSession();
        ClearPartySearchForSenderMode();
        ClearPartySearchForReceiverMode();
        // The phone is taken again from the last detected number, so a new wizard follows the
        // current call rather than the one seen in the constructor.
        Phone = _shell.Rec.LastDetectedPhoneE164;
        Scenario = CreateOrderScenarioKind.Order;
        SenderKind = CreateOrderSenderKind.Unknown;
        BusinessLeadPassed = false;
        ForbiddenCargoChecked = false;
        DangerousGoodsChoice = CreateOrderDangerousGoodsChoice.Unknown;
        UnpackagedFood = false;
        SelectedTariff = CreateOrderTariffChoice.Unknown;
        SelectedPackagePresetCode = null;
        ResetPackagingFlow();
        OfferedDoorFirst = false;
        NamedTariffOptionsWithPrice = false;
        EmphasizedSpeedAndMode = false;
        VisualEstimateDone = false;
        OfferInsurance = false;
        ResetPaymentScenarioState();
        SenderCityUuid = null;
        SenderCityName = null;
        SenderOfficeUuid = null;
        SenderOfficeCode = null;
        ClearReceiverCityUnified();
        ShowCitySuggestionList = false;
        _tariffExtraLines = null;
        ApplyPendingDraftDeclaredCost();
        ApplyPendingDraftExtraSelections();
        _selectedExtraCodes.Clear();
        ResetTariffFilterUi();
        // The phase is set only after all fields are reset, so the phase-dependent Show*
        // properties recompute against clean state.
        Phase = CreateOrderPhase.ChooseScenario;
        CreateOrderDraftApplyService.AddOptionalExtrasDraftSync(this);
        RefreshDerivedUi();
        _ = RefreshPopularCitiesUiAsync();
        _ = RefreshPopularPackageDescriptionsUiAsync();
        // The wizard is marked initialized last, after the background refreshes have been started,
        // so InitializeDraftAsync does not run a second load on top of this one.
        _draftInitialized = true;
    }

    public async Task InitializeDraftAsync(CancellationToken cancellationToken = default)
    {
        // Reentry guard: the flag is set before the first await, so a second call made while the
        // draft is loading returns at once.
        if (_draftInitialized || _isRestoringDraft || _sessionRecovery.IsRecoveryActive)
            return;

        _draftInitialized = true;

        // ConfigureAwait(true) resumes on the calling (UI) thread. RestoreFromDraft and StartNew
        // set bound properties.
        var draft = await _drafts.LoadAsync(cancellationToken).ConfigureAwait(true);
        if (draft is not null && RestoreFromDraft(draft))
            CrmSessionLog.Info("order.wizard.draft", $"Черновик создания заявки восстановлен phase={draft.Phase}");
        else
            await _drafts.ClearAsync(cancellationToken).ConfigureAwait(true);

        // Even after a successful restore, missing saved navigation state clears the stored draft
        // and starts a new wizard.
        if (!_navigation.TryLoadSaved(out _))
        {
            await _drafts.ClearAsync(cancellationToken).ConfigureAwait(true);
            StartNew();
            return;
        }

        await RefreshPopularCitiesUiAsync().ConfigureAwait(true);
    }

    public void MarkDraftInitialized()
    {
        _draftInitialized = true;
    }

    [RelayCommand]
    private void ApplyPackageSizePreset(CreateOrderPackageSizePreset? preset)
    {
        // A null preset only shows the "no size selected" error. Measurements and tariff state are
        // left untouched.
        if (preset is null)
        {
            PackagingActionError = Ek4PackagingFlowPolicy.MsgPackagingNoSizeSelected;
            return;
        }

        PackagingActionError = null;
        // The editor is synced from the preset while suppression is active, so choosing a preset
        // never counts as a manual edit.
        ApplyPackagePresetCore(preset.Code, syncMeasurementsEditor: true);
        UpdateTariffQuoteRecalcRequired();
        QueuePosylochkaRecalcIfNeeded();
    }

    private void ApplyPackagePresetCore(string presetCode, bool syncMeasurementsEditor)
    {
        SelectedPackagePresetCode = presetCode;
        // Preset codes are matched exactly and case-sensitively. An unknown code still becomes
        // SelectedPackagePresetCode, but the catalog and editor measurements stay as they were.
        var preset = MeasurementPresetsEnumerable().FirstOrDefault(p => string.Equals(p.Code, presetCode, StringComparison.Ordinal));
        if (preset is not null)
        {
            NovaPoshtaCatalogMeasurements = preset.Measurements;
            if (syncMeasurementsEditor)
            {
                // The flag marks the editor update as coming from a preset, so
                // OnMeasurementsEditorChanged does not treat it as a manual edit and does not
                // reset the approved-package gate.
                _packagingRecalcSuppress = true;
                try
                {
                    MeasurementsEditor = preset.Measurements;
                }
                finally
                {
                    _packagingRecalcSuppress = false;
                }
            }
        }
    }

    partial void OnMeasurementsEditorChanged(ShipmentMeasurements value)
    {
        // A manual measurement change resets the approved gate only in the order scenario, and
        // only once a tariff is chosen. Edits made before then, or made by a preset, keep the
        // gate.
        if (!_packagingRecalcSuppress && Scenario == CreateOrderScenarioKind.Order && SelectedTariff.IsChosen)
        {
            PackagingActionError = null;
            DebugTrace.Write(
                $"[PKG] MeasurementsEditor изменён вручную (preset={SelectedPackagePresetCode}), сброс approved-gate",
                LogLevel.Debug);
            ResetApprovedPackageGate();
            CrmSessionLog.Info("order.wizard.pack",
                $"MeasurementsEditor changed manually from {value.LengthCm}×{value.WidthCm}×{value.HeightCm}×{value.WeightGrams}g");
        }

        // Measurement-dependent notifications and the posylochka recalculation queue run on every
        // change, including preset-driven ones. Only the gate reset is skipped.
        NotifyAfterPackageMeasurementPatch();
        if (Scenario == CreateOrderScenarioKind.Order && SelectedTariff.IsChosen)
            UpdateTariffQuoteRecalcRequired();

        QueuePosylochkaRecalcIfNeeded();
    }

    /// <summary>Расчёт посылочки с измеренных габаритов для EIS /calculate_tariff (строгие лимиты почты).</summary>
    private PackagingCalculationPayload BuildPackagingCalculationPayloadForEisMeasurements()
    {
        // The measurements are read once into a local, so validation and the box built from them
        // use the same snapshot.
        var m = MeasurementsEditor;
        // Validate runs before any rounding, so invalid measurements stop the request here instead
        // of reaching the calculation service.
        m.Validate("Габариты отправления для EIS");
        // Each dimension and the weight is rounded up to a whole number, never down. For example,
        // 20.1 cm becomes 21 and 1500.4 g becomes 1501, so the box sent is never smaller than the
        // one measured.
        var spec = new ShippingBox(
            Length: (int)Math.Ceiling(m.LengthCm),
            Width: (int)Math.Ceiling(m.WidthCm),
            Height: (int)Math.Ceiling(m.HeightCm),
            WeightGrams: (int)Math.Ceiling(m.WeightGrams));
        // The request always uses the Postamat method with the inclusive posylochka weight limit.
        // The unrounded weight is passed separately as PackageWeightGramsOverride.
        var eq = new OrderCalculationScenarioRequest(
            Era: 1,
            DeliveryMethod: DeliveryMethod.Postamat,
            From: CreateOrderScenarioStateSnapshot.FromCreateOrderViewModel(this),
            EnvelopeIntentMode: WeightMargin.EnvelopeIntentNone,
            WeightGramsLimitOverride: PosylochkaTariffEnvelopePolicy.MaxPositionGramsInclusive,
            SpecificSmallBoxOverride: spec,
            PackageWeightGramsOverride: m.WeightGrams);
        return new PackagingCalculationPayload(_orderCalculation.BuildCalculateTariffRequest(eq), eq);
    }

    private string PackagingConfirmMeasuresLabel =>
        ResultingPackageMeasurementSyncGuard.FormatPostamatServiceParcelMeasuresForUi(
            MeasurementsEditor,
            ResultingPackageMeasurementSynchronized);

    public string PackagingMeasuresHint
    {
        get
        {
            var m = MeasurementsEditor;
            if (SelectedTariff.Kind == CreateOrderTariffKind.PostamatPosilkaOnline)
                return Ek4PackagingFlowPolicy.PackagingMeasuresHintLineForPosylochka(m.LengthCm, m.WidthCm, m.HeightCm);
            return Ek4PackagingFlowPolicy.PackagingMeasuresHintLineForNonPosylochka(m.LengthCm, m.WidthCm, m.HeightCm);
        }
    }

    /// <summary>
    /// The limit check uses length, width and height only. Weight is checked separately in
    /// CanConfirmPackagingMeasures.
    /// </summary>
    public bool PackagingExceedsPosylochkaLimits =>
        Ek4PackagingTariffEdgePolicy.ExceedsPosylochkaServicePackageLimits(
            MeasurementsEditor.LengthCm,
            MeasurementsEditor.WidthCm,
            MeasurementsEditor.HeightCm);

    public string? PackagingPosylochkaOverflowBanner =>
        ShowPackagingPosylochkaOverflow
            ? PosylochkaTariffEnvelopePolicy.BannerStrongCheckFailCannotUsePosylochkaEnvelope
              + Environment.NewLine
              + PosylochkaTariffEnvelopePolicy.InstructionDecreaseOrSwitchToEconomy
            : null;

    /// <summary>Нужен ли ветвочный диалог: переключиться на ПВЗ (строго без посылки) / снизить габарит / КС посылочки только после явного согласия.</summary>
    public bool ShowPackagingPosylochkaOverflow => PackagingExceedsPosylochkaLimits && PosylochkaOfficeUnsuitableStrongGuardReason is null;

    public bool CanConfirmPackagingMeasures
    {
        get
        {
            // A legal-entity sender must have a sender office before measurements can be
            // confirmed.
            if (SenderKind == CreateOrderSenderKind.LegalEntity && SenderOfficeUuid is null)
                return false;
            // Measurements that fail validation can still be confirmed when
            // ShouldDeferBeneficialPosylochkaFit allows deferring the posylochka fit. Otherwise
            // invalid measurements block confirmation.
            if (!MeasurementsEditor.TryValidate(out var reason))
            {
                if (Ek4PackagingFlowPolicy.ShouldDeferBeneficialPosylochkaFit(
                        SenderKind,
                        SelectedTariff,
                        MeasurementsEditor.LengthCm,
                        MeasurementsEditor.WidthCm,
                        MeasurementsEditor.HeightCm,
                        reason))
                    return true;
                return false;
            }

            // The checks run in order, and the first failing one blocks confirmation. Reaching the
            // end means every policy accepted the current measurements.
            if (PackageMeasurementsGuard.IsPackagingStillOversizeVersusCart(MeasurementsEditor, CartExemplarCode))
                return false;
            if (!Ek4PackagingFlowPolicy.MeasurementReconcileSatisfiedForConfirm(
                    ResultingPackageMeasurementSynchronized,
                    SelectedTariff.GeneralServiceId,
                    CartExemplarCode,
                    MeasurementsEditor))
                return false;
            if (Ek4PackagingTariffEdgePolicy.PackagingMatchesCartSizeExemplarNeedsWeightRefit(
                    CartExemplarCode,
                    MeasurementsEditor))
                return false;
            // KC: «подтвердить габарит» должно быть доступно после override strong guard,
            // иначе можно записать границу в квоту без явного слова ученика под риском СТАПОВ.
            if (PosylochkaTariffEnvelopePolicy.FitsPositionIntoPostamatEnvelope(MeasurementsEditor.WeightGrams) == false
                && CartExemplarCode is null
                && !CustomPackagingApprovalRequested)
                return false;
            if (Ek4PackagingTariffEdgePolicy.ShowPosylochkaWeightEnvelopeCoaching_108_30(
                    SenderKind,
                    SelectedTariff.Kind,
                    PackageWeightGrams,
                    MeasurementsEditor.LengthCm,
                    MeasurementsEditor.WidthCm,
                    MeasurementsEditor.HeightCm))
                return false;
            return true;
        }
    }

    public string PackagingMeasuresSummary
    {
        get
        {
            var m = MeasurementsEditor;
            // N0 formats the weight with the current culture's grouping and no decimals, so 1500 g
            // may show as "1,500" or "1 500".
            return $"{m.LengthCm}×{m.WidthCm}×{m.HeightCm} см, {m.WeightGrams:N0} г";
        }
    }

    [RelayCommand]
    private void SelectExpressTariff()
    {
        SelectedTariff = CreateOrderTariffChoice.Express;
    }

    [RelayCommand]
    private void SelectEconomyTariff()
    {
        SelectedTariff = CreateOrderTariffChoice.Economy;
    }

    /// <summary>
    /// Choosing pickup marks exact measures and all three tariff-coaching flags as done at once, so
    /// the gates that depend on them open without the coaching steps.
    /// </summary>
    [RelayCommand]
    private void SelectPickupTariff()
    {
        SelectedTariff = CreateOrderTariffChoice.Pickup;
        // Measurement hints are rebuilt for the cart exemplar before notifications fire, so the
        // bound labels show the pickup hints.
        BuildPackagingMeasurementsHintsForTariff(CartExemplarCode);
        NotifyAfterPackageMeasurementPatch();
        ExactMeasuresEntered = true;
        OfferedDoorFirst = true;
        NamedTariffOptionsWithPrice = true;
        EmphasizedSpeedAndMode = true;
        DebugTrace.Write(
            "[STAP] Pickup PVZ shortcut: sender pays, no 107.10.1 coaching, measures stub synced, guards satisfied",
            LogLevel.Information);
        CrmSessionLog.Info("order.wizard.tariff", "pickup PVZ selected - all coaching gates pre-satisfied");
        UpdateTariffQuoteRecalcRequired();
    }

    [RelayCommand]
    private void SelectPosylochkaTariff()
    {
        // A posylochka choice is ignored while the tariff is unavailable, so SelectedTariff keeps
        // its previous value.
        if (!IsPosylochkaTariffAvailable)
            return;
        SelectedTariff = CreateOrderTariffChoice.Posylochka;
    }

    /// <summary>
    /// Next is enabled only by the rule for the current phase. BlockedContract, BusinessLead,
    /// SenderAsContragent, ReceiverAsContragent and any phase not listed always return false.
    /// </summary>
    private bool CanGoNext()
    {
        return Phase switch
        {
            CreateOrderPhase.ChooseScenario =>
                Scenario == CreateOrderScenarioKind.Order,
            CreateOrderPhase.Qualify =>
                SenderKind != CreateOrderSenderKind.Unknown && !ShowSafetyRefuse,
            CreateOrderPhase.BlockedContract =>
                false,
            CreateOrderPhase.BusinessLead =>
                false,
            CreateOrderPhase.SafetyRestrictions =>
                ForbiddenCargoChecked
                && DangerousGoodsChoice != CreateOrderDangerousGoodsChoice.Unknown
                && (!UnpackagedFood || (UnpackagedFood && SelectedTariff.IsChosen)),
            CreateOrderPhase.MeasureEstimate =>
                MeasurementsEditor.TryValidate(out _)
                && CreateOrderTariffCoachingPolicy.IsVisualEstimatePhaseComplete(MeasurementsEditor, VisualEstimateDone),
            CreateOrderPhase.DestinationCity =>
                HasReceiverCity,
            CreateOrderPhase.GetTariffAndNotifyCustomer =>
                IsOrderScenario && HasReceiverCity && HasSelectedEk5Tariff && !StironPayoutBlocksCreateOrder(),
            CreateOrderPhase.ConfirmMeasuresAndGetInsurance =>
                Ek4PackagingFlowPolicy.CanConfirmMeasuresGate(
                        SenderKind,
                        SelectedTariff,
                        MeasurementsEditor,
                        CartExemplarCode,
                        ResultingPackageMeasurementSynchronized,
                        CustomPackagingApprovalRequested)
                    && InsuranceQuoteLoadedAndEligible
                    && !IsLoadingInsuranceQuote,
            CreateOrderPhase.ImproveAgainBeforeAddingInsurance =>
                BrandedPackagingOffered && ExactMeasuresEntered && OfferInsurance is true,
            CreateOrderPhase.SenderAsContragent =>
                false,
            CreateOrderPhase.ReceiverAsContragent =>
                false,
            CreateOrderPhase.Finalize =>
                OfferInsurance is true
                && BusinessCardOffered
                && PartySenderContragentId is not null
                && PartyReceiverContragentId is not null
                && ContragentOrganizationConfirmedForTariff is not false
                && FinalizeContactPhone is not null
                && FinalOrderPhoneNumberPolicy.IsStructurallyUsableIrusRossiyaCellMobileForPartyUnique(
                    FinalizeContactPhone.Trim())
                && !IsCreatingOrder
                && !CreateOrderUserFlowPause.IsPaused
                && OrderCreationCooldown.CanCreateOrder,
            _ => false
        };
    }

    /// <summary>
    /// Finishing a business lead needs the BusinessLead phase, no safety refusal and
    /// BusinessLeadPassed all at once.
    /// </summary>
    private bool CanFinishBusinessLead()
    {
        return Phase == CreateOrderPhase.BusinessLead
               && !ShowSafetyRefuse
               && BusinessLeadPassed;
    }

    /// <summary>
    /// In the order scenario, Back is disabled only on ChooseScenario and
    /// ImproveAgainBeforeAddingInsurance. Otherwise FinishConsultation is also excluded.
    /// </summary>
    private bool CanGoBack()
    {
        if (IsOrderScenario)
        {
            return Phase is not CreateOrderPhase.ChooseScenario and not CreateOrderPhase.ImproveAgainBeforeAddingInsurance;
        }

        return Phase is not (CreateOrderPhase.ChooseScenario or CreateOrderPhase.FinishConsultation
            or CreateOrderPhase.ImproveAgainBeforeAddingInsurance);
    }
}
