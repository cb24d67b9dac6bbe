/*
 * Holds the party-search, finalize-step and sender-office state of the order-creation view model
 * as CommunityToolkit observable fields. The toolkit's source generator turns each underscore
 * field into a public property. That property's setter raises PropertyChanged only when the value
 * actually changes. NotifyPropertyChangedFor also raises change events for the named computed
 * properties, and NotifyCanExecuteChangedFor makes the named commands re-query CanExecute, so
 * hints, cards and buttons update without manual calls.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// Both receiver flags notify the same three properties and two commands, so those dependents
    /// refresh whichever flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReceiverCreateForm))]
    [NotifyPropertyChangedFor(nameof(ShowReceiverFoundCard))]
    [NotifyPropertyChangedFor(nameof(PartyReceiverSearchHint))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateReceiverContragentCommand))]
    private bool _partyReceiverResolvedFromSearch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReceiverCreateForm))]
    [NotifyPropertyChangedFor(nameof(ShowReceiverFoundCard))]
    [NotifyPropertyChangedFor(nameof(PartyReceiverSearchHint))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateReceiverContragentCommand))]
    private bool _partyReceiverSearchDone;

    /// <summary>
    /// The contragent ids notify nothing else, so setting one alone does not re-query
    /// GoNextCommand.
    /// </summary>
    [ObservableProperty]
    private string? _partySenderContragentId;

    [ObservableProperty]
    private string? _partyReceiverContragentId;

    /// <summary>
    /// Re-queries both search commands and the receiver-create command, so their enabled state is
    /// re-evaluated when each search starts and ends.
    /// </summary>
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
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _finalizeDoorAddress = string.Empty;

    /// <summary>
    /// Unlike the office name, the code also notifies ShowClearPickupOffice, so a change to the
    /// name alone does not refresh that property's bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowClearPickupOffice))]
    [NotifyPropertyChangedFor(nameof(ShowPickupOfficeSelectedCard))]
    [NotifyPropertyChangedFor(nameof(PickupOfficeSearchHint))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _finalizePickupOfficeCode = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPickupOfficeSelectedCard))]
    [NotifyPropertyChangedFor(nameof(PickupOfficeSearchHint))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _finalizePickupOfficeName = string.Empty;

    /// <summary>
    /// Typing a query refreshes the pickup-office display properties but never re-queries
    /// GoNextCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowClearPickupOffice))]
    [NotifyPropertyChangedFor(nameof(ShowPickupOfficeSelectedCard))]
    [NotifyPropertyChangedFor(nameof(PickupOfficeSearchHint))]
    private string _finalizePickupOfficeQuery = string.Empty;

    /// <summary>
    /// Only GoNextCommand is re-queried, and no hint property is notified when the reason changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string _insuranceDeclineReason = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _businessCardOffered;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Re-queries GoNextCommand so its enabled state is re-evaluated when order creation starts and
    /// ends.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _isCreatingOrder;

    /// <summary>
    /// The sender-office fields raise only their own change events, with no dependent properties or
    /// commands.
    /// </summary>
    [ObservableProperty]
    private string _senderOfficeLabel = string.Empty;

    [ObservableProperty]
    private string? _senderOfficeUuid;

    [ObservableProperty]
    private string? _senderOfficeCode;

    [ObservableProperty]
    private string? _senderCityUuid;

    [ObservableProperty]
    private string? _senderCityName;
}
