/*
 * Holds the order wizard's inputs as CommunityToolkit observable fields, which the source
 * generator turns into public properties. These inputs cover packaging, pricing, extra services
 * and sender and receiver details. Each generated setter raises PropertyChanged only when the
 * value differs. It then raises PropertyChanged for every listed dependent property and calls
 * NotifyCanExecuteChanged on every listed command. Bindings to computed texts, visibility flags
 * and GoNextCommand therefore refresh as the user edits, with no manual wiring.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// Stored as text bound directly to the input. Every edit re-evaluates the insurance status and
    /// checkbox texts, the declared-cost floor hint and its visibility, the GoNext tooltip and
    /// whether GoNextCommand may run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PackagingInsuranceStatusText))]
    [NotifyPropertyChangedFor(nameof(OfferInsuranceCheckLabel))]
    [NotifyPropertyChangedFor(nameof(DeclaredCostFloorHint))]
    [NotifyPropertyChangedFor(nameof(ShowDeclaredCostFloorHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _declaredCostText;

    /// <summary>
    /// Only re-queries GoNextCommand; no display text depends on this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _brandedPackagingOffered;

    /// <summary>
    /// Like the branded packaging flag, this only gates GoNextCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _exactMeasuresEntered;

    /// <summary>
    /// Kept as text. Edits refresh the finalize summary and re-query GoNextCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _finalPrice;

    /// <summary>
    /// The widest fan-out in this group. Toggling it updates the finalize summary, the
    /// decline-reason visibility, the cart insurance line and the packaging-step insurance status
    /// and checkbox label, so the packaging and finalize views stay consistent.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    [NotifyPropertyChangedFor(nameof(ShowInsuranceDeclineReason))]
    [NotifyPropertyChangedFor(nameof(CartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(ShowCartInsuranceLine))]
    [NotifyPropertyChangedFor(nameof(PackagingInsuranceStatusText))]
    [NotifyPropertyChangedFor(nameof(ShowPackagingInsuranceStatus))]
    [NotifyPropertyChangedFor(nameof(OfferInsuranceCheckLabel))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _offerInsurance;

    /// <summary>
    /// The SMS, signature-photo and inventory options only feed FinalizeSummaryText and never
    /// re-query GoNextCommand, so toggling them cannot change whether navigation is allowed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    private bool _offerSms;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    private bool _offerSignaturePhoto;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalizeSummaryText))]
    private bool _offerInventory;

    /// <summary>
    /// Edits re-query both GoNextCommand and SearchSenderPartyCommand. They also switch between the
    /// sender create form and the found card, and drive the finalize contact edit and read-only
    /// views and the blocked-creation hint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSenderCreateForm))]
    [NotifyPropertyChangedFor(nameof(ShowSenderFoundCard))]
    [NotifyPropertyChangedFor(nameof(PartySenderSearchHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeSenderContactEdit))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeSenderContactReadonly))]
    [NotifyPropertyChangedFor(nameof(FinalizeSenderContactSummary))]
    [NotifyPropertyChangedFor(nameof(ClientContactHint))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(SearchSenderPartyCommand))]
    private string _partySenderPhone;

    /// <summary>
    /// Shares the phone's finalize-step dependents but not its search hint, its form and card
    /// visibility, or its search command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeSenderContactEdit))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeSenderContactReadonly))]
    [NotifyPropertyChangedFor(nameof(FinalizeSenderContactSummary))]
    [NotifyPropertyChangedFor(nameof(ClientContactHint))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _partySenderFullName;

    /// <summary>
    /// Passport series and number only gate GoNextCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _partySenderPassportSeries;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _partySenderPassportNumber;

    /// <summary>Поиск по телефону отправителя вернул карточку (шаг «получатель»).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSenderCreateForm))]
    [NotifyPropertyChangedFor(nameof(ShowSenderFoundCard))]
    [NotifyPropertyChangedFor(nameof(PartySenderSearchHint))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _partySenderResolvedFromSearch;

    /// <summary>Поиск по телефону уже выполнялся (для формы создания по телефону).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSenderCreateForm))]
    [NotifyPropertyChangedFor(nameof(ShowSenderFoundCard))]
    [NotifyPropertyChangedFor(nameof(PartySenderSearchHint))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _partySenderSearchDone;

    /// <summary>
    /// Unlike the sender phone, this also re-queries CreateReceiverContragentCommand and feeds no
    /// finalize-step properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReceiverCreateForm))]
    [NotifyPropertyChangedFor(nameof(ShowReceiverFoundCard))]
    [NotifyPropertyChangedFor(nameof(PartyReceiverSearchHint))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(SearchReceiverPartyCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateReceiverContragentCommand))]
    private string _partyReceiverPhone;

    /// <summary>
    /// Re-queries both GoNextCommand and CreateReceiverContragentCommand, so clearing the name can
    /// disable receiver creation.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateReceiverContragentCommand))]
    private string _partyReceiverFullName;
}
