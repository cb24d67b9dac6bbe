/*
 * Holds the inputs of the order-creation qualifying step as observable fields. The MVVM toolkit
 * generates a public property from each one. Every setter raises change notifications for the
 * computed properties listed on it and re-queries the listed commands, so bound banners, hints,
 * summaries and buttons refresh whenever a field changes.
 */
using QualaTec.Core.Orders;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// Starts at None. A change refreshes the private-person flag, the Posylochka tariff
    /// availability, hint and fit banner, and the combined tariff-offer alert texts.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SenderIsPrivatePerson))]
    [NotifyPropertyChangedFor(nameof(IsPosylochkaTariffAvailable))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaUnavailableHint))]
    [NotifyPropertyChangedFor(nameof(PosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ShowPosylochkaFitBanner))]
    [NotifyPropertyChangedFor(nameof(ShowTariffOfferAlerts))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsSummary))]
    [NotifyPropertyChangedFor(nameof(TariffOfferAlertsDialogBody))]
    private CreateOrderSenderKind _senderKind = CreateOrderSenderKind.None;

    /// <summary>
    /// This field and the three lead text fields below each re-query FinishBusinessLeadCommand, so
    /// that command's enabled state is re-evaluated whenever any of them changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FinishBusinessLeadCommand))]
    private bool _businessLeadPassed;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FinishBusinessLeadCommand))]
    private string _leadContactName = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FinishBusinessLeadCommand))]
    private string _leadPhone = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FinishBusinessLeadCommand))]
    private string _leadOrganization = "";

    /// <summary>
    /// The client name and phone both re-query GoNextCommand and refresh the finalize-blocked hint
    /// and the GoNext tooltip, keeping the button and its explanation in step.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    private string _clientContactName = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    private string _clientPhone = "";

    /// <summary>
    /// Defaults to the client-disconnected wrap-up option, so a close reason is set before the user
    /// picks one.
    /// </summary>
    [ObservableProperty]
    private string _consultationCloseReason = CreateOrderConsultationWrapUpOptions.ClientDisconnected;

    /// <summary>
    /// Starts as null, unlike the other text fields here, which start as empty strings. No
    /// dependent property or command is notified when it changes.
    /// </summary>
    [ObservableProperty]
    private string _refuseReason;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _forbiddenCargoChecked;

    /// <summary>
    /// Affects whether GoNextCommand can run and the text of both shipment summaries.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyPropertyChangedFor(nameof(TariffShipmentSummaryLine))]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    private string _packageDescription = "";

    /// <summary>
    /// Starts at Unspecified. A change re-queries GoNextCommand and refreshes the class flags, the
    /// air-restriction and class 9 surcharge banners, the express tariff availability and hint, the
    /// tariff alerts and the finalize summary.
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
    private CreateOrderDangerousGoodsChoice _dangerousGoodsChoice = CreateOrderDangerousGoodsChoice.Unspecified;

    /// <summary>
    /// Refreshes the same air-restriction, express and alert properties as the dangerous-goods
    /// choice, but not the class 9 surcharge banner.
    /// </summary>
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
}
