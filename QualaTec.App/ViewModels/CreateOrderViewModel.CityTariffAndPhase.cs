/*
 * Holds the destination-city, EK5 tariff, pickup-office and tariff-filter state of the order
 * wizard as source-generated observable properties, and reacts when the wizard phase or the cargo
 * flags change. The generated setters raise change notifications for the listed computed
 * properties and re-query GoNextCommand, so bindings and the Next button follow each edit.
 * OnPhaseChanged dispatches on the new phase: it prefills or syncs contacts and starts async loads
 * of cities, package descriptions, tariffs and pickup offices without awaiting them. Unless a
 * draft is being restored or drafts are not yet initialized, it then saves the draft. The
 * cargo-flag handlers drop a tariff selection that is no longer available before re-checking
 * whether Next is allowed.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using QualaTec.App.Controls;
using QualaTec.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// A changed receiver city changes the derived city flags, tariff visibility, approximate price
    /// and the pickup-office hint, and may change whether Next is allowed, so all of these are
    /// re-notified.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReceiverCity))]
    [NotifyPropertyChangedFor(nameof(ShowTariffChoices))]
    [NotifyPropertyChangedFor(nameof(ShowApproximatePrice))]
    [NotifyPropertyChangedFor(nameof(ShowClearReceiverCity))]
    [NotifyPropertyChangedFor(nameof(PickupOfficeSearchHint))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string? _receiverCityUuid;

    [ObservableProperty]
    private string _receiverCityName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowClearReceiverCity))]
    private string _receiverCityQuery = string.Empty;

    [ObservableProperty]
    private bool _isCitySearching;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCitySuggestions))]
    private bool _showCitySuggestionList;

    /// <summary>
    /// The selected tariff code feeds the cart lines, the door-address and pickup-office
    /// requirements and the blocked hints, so all of them are refreshed whenever it changes.
    /// </summary>
    [ObservableProperty]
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
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string? _selectedEk5TariffCode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CartTariffLine))]
    private string? _selectedEk5TariffName;

    [ObservableProperty]
    private string? _selectedEk5TariffModeCode;

    [ObservableProperty]
    private string? _selectedEk5GeneralServiceId;

    /// <summary>4-значный EK4-код города получателя — Postamat и Delivery требуют именно его. Заполняется параллельно с ReceiverCityUuid.</summary>
    [ObservableProperty]
    private string? _receiverCityEk4Code;

    /// <summary>
    /// Stays blank until an office is chosen; entering FinalizeSummary with a blank value while an
    /// office is required starts an automatic search.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowClearPickupOffice))]
    [NotifyPropertyChangedFor(nameof(ShowPickupOfficeSelectedCard))]
    [NotifyPropertyChangedFor(nameof(PickupOfficeSearchHint))]
    [NotifyPropertyChangedFor(nameof(FinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(ShowFinalizeCreateBlockedHint))]
    [NotifyPropertyChangedFor(nameof(GoNextToolTip))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private string? _finalizePickupOfficeUuid;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PickupOfficeSearchHint))]
    private bool _isSearchingPickupOffice;

    [ObservableProperty]
    private string _packagingExtraSearchQuery = string.Empty;

    /// <summary>Фильтр типа тарифа.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTariffFilterAll))]
    [NotifyPropertyChangedFor(nameof(IsTariffFilterExpressDoor))]
    [NotifyPropertyChangedFor(nameof(IsTariffFilterEconomyDoor))]
    [NotifyPropertyChangedFor(nameof(IsTariffFilterPickup))]
    [NotifyPropertyChangedFor(nameof(FilteredTariffsCountLabel))]
    private CreateOrderTariffListFilter _tariffListFilter = CreateOrderTariffListFilter.All;

    [ObservableProperty]
    private bool _isLoadingTariffs;
    partial void OnPhaseChanged(CreateOrderPhase value)
    {
        // Upsell is not kept as a phase; entering it redirects to SenderByPhone, which
        // re-enters this handler before returning.
        if (value == CreateOrderPhase.Upsell)
        {
            // Setting Phase raises this handler again with SenderByPhone, and that nested call
            // does the sender prefill and the draft save. The return stops the Upsell pass so that
            // this work is not done a second time.
            Phase = CreateOrderPhase.SenderByPhone;
            return;
        }

        if (value == CreateOrderPhase.SenderByPhone)
            TryPrefillAndSearchSenderFromClientPhone();

        if (value == CreateOrderPhase.ConfirmMeasuresInsurance)
            NotifyPackagingMeasureChanged();

        if (value == CreateOrderPhase.FinalizeSummary)
        {
            // The client contact is synced from the sender party before the finalize step shows it.
            SyncClientContactFromSenderParty();
            // Raised by hand on entry so the finalize view re-reads these hints, even though none
            // of the fields they depend on changed just now.
            OnPropertyChanged(nameof(PickupOfficeSearchHint));
            OnPropertyChanged(nameof(ShowClearPickupOffice));
            NotifyCreateFailUi();
            // The search is not awaited, so the phase switch completes at once; autoOnEnter marks
            // it as started by entering the step, not by the user.
            if (FinalizeNeedsPickupOffice && string.IsNullOrWhiteSpace(FinalizePickupOfficeUuid))
                _ = SearchPickupOfficeAsync(autoOnEnter: true);
        }

        // Both city and tariff steps need the sender context; the task is discarded so the handler
        // never blocks the UI thread.
        if (value is CreateOrderPhase.DestinationCity or CreateOrderPhase.TariffOffer)
            _ = EnsureSenderContextAsync();

        if (value == CreateOrderPhase.DestinationCity)
            _ = LoadPopularCitiesAsync();

        if (value == CreateOrderPhase.SafetyRefuse)
            _ = LoadPopularPackageDescriptionsAsync();

        if (value == CreateOrderPhase.TariffOffer)
        {
            // Only messages left over from the city search or a rejected server request are
            // cleared; any other status text stays visible on the tariff step.
            if (StatusMessage.StartsWith("Город не найден", StringComparison.Ordinal)
                || StatusMessage.StartsWith("Поиск города", StringComparison.Ordinal)
                || StatusMessage.StartsWith("Сервер СДЭК отклонил", StringComparison.Ordinal))
                StatusMessage = string.Empty;
            // Every entry into TariffOffer reloads tariffs, because city, weight or cargo
            // flags may have changed on the earlier steps.
            _ = LoadTariffsAsync();
        }
        else if (value is CreateOrderPhase.PackagingCalc
                 or CreateOrderPhase.FinalizeSummary
                 or CreateOrderPhase.SenderByPhone
                 or CreateOrderPhase.ReceiverByPhone
                 or CreateOrderPhase.ConfirmMeasuresInsurance)
        {
            // On later steps tariffs are reloaded only when nothing is loaded yet a tariff code, a
            // receiver city and a parsed weight exist. This brings back the data behind a selected
            // tariff without reloading on every step change.
            if (_allLoadedTariffs.Count == 0
                && !string.IsNullOrWhiteSpace(SelectedEk5TariffCode)
                && !string.IsNullOrWhiteSpace(ReceiverCityUuid)
                && ParsedEstimatedWeightKg is not null)
                _ = LoadTariffsAsync();
        }

        // Saving during a draft restore would write partly restored state back, and before
        // initialization no draft exists to update.
        if (!_isRestoringDraft && _draftInitialized)
            _ = SaveDraftNowAsync();
    }

    /// <summary>
    /// The forbidden-cargo checkbox only gates Next; it does not touch tariffs.
    /// </summary>
    partial void OnForbiddenCargoCheckedChanged(bool value) =>
        GoNextCommand.NotifyCanExecuteChanged();

    partial void OnDangerousGoodsChoiceChanged(CreateOrderDangerousGoodsChoice value)
    {
        // Cleared first, so a tariff that the new dangerous-goods choice rules out does not stay
        // selected while the list reloads.
        ClearUnavailableTariffSelection();
        // Tariffs are reloaded only on the tariff step and only when both cities and a weight
        // are known; on other steps the list is left as it stands.
        if (Phase == CreateOrderPhase.TariffOffer
            && !string.IsNullOrWhiteSpace(SenderCityUuid)
            && !string.IsNullOrWhiteSpace(ReceiverCityUuid)
            && ParsedEstimatedWeightKg is not null)
            _ = LoadTariffsAsync();
        GoNextCommand.NotifyCanExecuteChanged();
    }

    partial void OnUnpackagedFoodChanged(bool value)
    {
        ClearUnavailableTariffSelection();
        // Unpackaged food only re-filters the tariffs already loaded and recomputes the air speed
        // advantage, with no server call. It is skipped when the list is empty or another step is
        // shown.
        if (Phase == CreateOrderPhase.TariffOffer && _allLoadedTariffs.Count > 0)
        {
            RefreshAirSpeedAdvantage();
            ApplyTariffFilter();
        }
        GoNextCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedTariffChanged(CreateOrderTariffChoice value)
    {
        // A new tariff choice can change the create-failure message and whether Next is allowed.
        NotifyCreateFailUi();
        GoNextCommand.NotifyCanExecuteChanged();
    }

    partial void OnVisualEstimateDoneChanged(bool value)
    {
        // Clearing the visual estimate resets the tariff choice, the approximate price, the
        // delivery cost (to 0) and the insurance quote, because they were based on that estimate.
        // Setting it to true leaves them as they are.
        if (!value)
        {
            SelectedTariff = CreateOrderTariffChoice.None;
            ApproximatePrice = string.Empty;
            SelectedDeliveryCost = 0m;
            ClearInsuranceQuoteState();
        }
    }
}
