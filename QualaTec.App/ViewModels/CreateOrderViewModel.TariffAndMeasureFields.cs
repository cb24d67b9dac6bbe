/*
 * Holds the tariff step's state of the order form as observable fields whose generated properties
 * send out change notifications. The CommunityToolkit source generator turns each underscored
 * field into a public property, such as SelectedTariff or EstimatedWeightKg. Its setter raises
 * PropertyChanged for the field itself, then for every dependent property listed above the field,
 * so bindings on computed values refresh without hand-written setters. Fields marked
 * NotifyCanExecuteChangedFor also make GoNextCommand re-check whether it can run. A setter that
 * assigns the value already held raises nothing.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.Core.Orders;
using QualaTec.App.Views;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// The tariff starts at None. Each change re-raises the per-tariff selection flags, the
    /// packaging measure panels and hints, and the finalize texts, so bindings on those dependents
    /// re-read after every new choice.
    /// </summary>
    [ObservableProperty]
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
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private CreateOrderTariffChoice _selectedTariff = CreateOrderTariffChoice.None;

    /// <summary>
    /// This flag and the next two share one dependent list. Toggling any of them re-raises the
    /// coaching-complete state, the blocked-Next hint and the Next tooltip, and re-queries
    /// GoNextCommand, so the hint and the button state update together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TariffCoachingComplete))]
    [NotifyPropertyChangedFor(nameof(ShowTariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(TariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _offeredDoorFirst;

    /// <summary>
    /// Carries the same five attributes as OfferedDoorFirst. Another coaching flag needs the
    /// identical set, or the hint and the Next button won't refresh when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TariffCoachingComplete))]
    [NotifyPropertyChangedFor(nameof(ShowTariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(TariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _namedTariffOptionsWithPrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TariffCoachingComplete))]
    [NotifyPropertyChangedFor(nameof(ShowTariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(TariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _emphasizedSpeedAndMode;

    /// <summary>
    /// Toggling the visual estimate re-raises the tariff-choice and approximate-price visibility
    /// and re-queries GoNextCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTariffChoices))]
    [NotifyPropertyChangedFor(nameof(ShowApproximatePrice))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _visualEstimateDone;

    /// <summary>
    /// Weight is kept as raw text and has the widest dependent set in this part. Every edit
    /// re-raises tariff availability, the unavailable hints, the weight and fit banners, the parsed
    /// and chargeable weight, the shipment summary and the offer alerts, then re-queries
    /// GoNextCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTariffChoices))]
    [NotifyPropertyChangedFor(nameof(ShowApproximatePrice))]
    [NotifyPropertyChangedFor(nameof(IsExpressTariffAvailable))]
    [NotifyPropertyChangedFor(nameof(IsPosylochkaTariffAvailable))]
    [NotifyPropertyChangedFor(nameof(ShowExpressUnavailableHint))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaUnavailableHint))]
    [NotifyPropertyChangedFor(nameof(WeightRestrictionBanner))]
    [NotifyPropertyChangedFor(nameof(ShowWeightRestrictionBanner))]
    [NotifyPropertyChangedFor(nameof(ParsedEstimatedWeightKg))]
    [NotifyPropertyChangedFor(nameof(ParsedChargeableWeightKg))]
    [NotifyPropertyChangedFor(nameof(TariffShipmentSummaryLine))]
    [NotifyPropertyChangedFor(nameof(PosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(MagistralExpressHiddenBanner))]
    [NotifyPropertyChangedFor(nameof(ShowMagistralExpressHiddenBanner))]
    [NotifyPropertyChangedFor(nameof(ShowTariffOfferAlerts))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsSummary))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsDialogBody))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _estimatedWeightKg = "";

    /// <summary>
    /// Length edits re-raise only the summary line, the fit and express-hidden banners and the
    /// chargeable weight. They don't re-raise tariff availability or re-query GoNextCommand, so a
    /// new dependent that reads length must be listed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TariffShipmentSummaryLine))]
    [NotifyPropertyChangedFor(nameof(PosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ParsedChargeableWeightKg))]
    [NotifyPropertyChangedFor(nameof(MagistralExpressHiddenBanner))]
    [NotifyPropertyChangedFor(nameof(ShowMagistralExpressHiddenBanner))]
    private string _estimatedLengthCm = "";

    /// <summary>
    /// Width uses exactly the same notification list as length, so a change to one list should be
    /// copied to the other.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TariffShipmentSummaryLine))]
    [NotifyPropertyChangedFor(nameof(PosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ParsedChargeableWeightKg))]
    [NotifyPropertyChangedFor(nameof(MagistralExpressHiddenBanner))]
    [NotifyPropertyChangedFor(nameof(ShowMagistralExpressHiddenBanner))]
    private string _estimatedWidthCm = "";
}
