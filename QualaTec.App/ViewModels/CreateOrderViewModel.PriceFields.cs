/*
 * Holds the order form's price, insurance, box and height state as CommunityToolkit observable
 * properties. Setting a generated property to a different value raises its own change notification
 * and then one for each computed label or flag listed above its field, so bindings on those
 * re-read them. Fields that can change whether the user may move on also make GoNextCommand
 * re-evaluate CanExecute.
 */
using QualaTec.Core.Orders;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// Kept as the raw entered text, starting empty rather than null, so the weight and banner
    /// properties it notifies see unparsed input.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TariffShipmentSummaryLine))]
    [NotifyPropertyChangedFor(nameof(PosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ParsedChargeableWeightKg))]
    [NotifyPropertyChangedFor(nameof(MagistralExpressHiddenBanner))]
    [NotifyPropertyChangedFor(nameof(ShowMagistralExpressHiddenBanner))]
    private string _estimatedHeightCm = string.Empty;

    /// <summary>
    /// Null means no package preset is chosen; only the preset-fit banner and its visibility depend
    /// on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaFitBanner))]
    private string? _selectedPackagePresetCode;

    /// <summary>
    /// The only field here that notifies the finalize summary, the blocked-next hint and the next
    /// tooltip, and it also re-queries GoNextCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    [NotifyPropertyChangedFor(nameof(SelectedTariffCostLabel))]
    [NotifyPropertyChangedFor(nameof(TariffInsuranceBreakdownLabel))]
    [NotifyPropertyChangedFor(nameof(ShowTariffInsuranceBreakdown))]
    [NotifyPropertyChangedFor(nameof(CartTotalLabel))]
    [NotifyPropertyChangedFor(nameof(CartDeliveryLine))]
    [NotifyPropertyChangedFor(nameof(CartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(ShowTariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(TariffNextBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _approximatePrice;

    /// <summary>
    /// Affects the delivery line and totals but not GoNextCommand, so changing only the cost leaves
    /// the next button's enabled state as it was.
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

    /// <summary>
    /// Null means no insurance quote is held. Besides cost lines, it drives the insurance checkbox
    /// label, the decline reason, the declared-cost floor hint and GoNextCommand.
    /// </summary>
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

    /// <summary>
    /// A change refreshes the cart box line, its visibility and the totals.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTariffCostLabel))]
    [NotifyPropertyChangedFor(nameof(TariffInsuranceBreakdownLabel))]
    [NotifyPropertyChangedFor(nameof(ShowTariffInsuranceBreakdown))]
    [NotifyPropertyChangedFor(nameof(CartTotalLabel))]
    [NotifyPropertyChangedFor(nameof(CartBoxLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartBoxLine))]
    private OrderPackageBoxQuote? _tariffMandatoryBox;

    /// <summary>
    /// Only the cost label and cart total are notified when this nullable total changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTariffCostLabel))]
    [NotifyPropertyChangedFor(nameof(CartTotalLabel))]
    private decimal? _tariffCalculationTotalCost;

    /// <summary>
    /// Raised while an insurance quote is loading so the cost, insurance and packaging status
    /// bindings can refresh during the request.
    /// </summary>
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

    /// <summary>
    /// Notifies the insurance breakdown, cart insurance line and packaging status but not the
    /// totals, so a failed quote leaves the cost labels unrefreshed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TariffInsuranceBreakdownLabel))]
    [NotifyPropertyChangedFor(nameof(ShowTariffInsuranceBreakdown))]
    [NotifyPropertyChangedFor(nameof(CartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(PackagingInsuranceStatusText))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingInsuranceStatus))]
    private bool _insuranceQuoteFailed;
}
