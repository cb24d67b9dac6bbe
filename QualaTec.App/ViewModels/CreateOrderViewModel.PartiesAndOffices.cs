/*
 * Drives the party-lookup and pickup-office steps of an order-creation wizard, and records a
 * failed create so the finalize step can show it. Sender and receiver phone lookups both go
 * through SearchContragentPartyAsync. They share one cancellation source, fill a suggestion list
 * and apply a single hit through ApplyContragentSelection. The Invalidate methods reset that
 * state. Office search first resolves the receiver city code, waits out typing on manual searches,
 * and hands a chosen office to SelectPickupOffice. Programmatic writes to phone and query
 * properties happen while a suppress flag is set, and finally blocks clear it again. Most methods
 * end by raising notifications and refreshing GoNextCommand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.App.Services;
using QualaTec.Core.Orders;
using QualaTec.Core.Auth;
using QualaTec.Core.Navigation;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// Builds a single key from every order input, joined by '|'. Numbers use the invariant
    /// culture, so the separator is always a dot, and "0.###" drops trailing zeros and rounds to
    /// three places. Example: tariff " 136 ", weight 2.500, sizes 30/20/10, no declared cost,
    /// office delivery, office "u1" and no door address gives "136|2.5|30|20|10||office|u1||…". A
    /// null office, address or party id becomes an empty segment, not a missing one, so the segment
    /// positions stay fixed.
    /// </summary>
    private static string BuildCreateFingerprint(
        string tariffCode,
        decimal weightKg,
        decimal lengthCm,
        decimal widthCm,
        decimal heightCm,
        decimal? declaredCost,
        bool toDoor,
        string pickupOfficeUuid,
        string doorAddress,
        string senderContragentId,
        string receiverContragentId,
        IReadOnlyList<OrderAdditionalServiceSelection> extras)
    {
        // Extras are sorted case-insensitively after formatting, so picking them in a different
        // order gives the same key. For example, B:1 then a:2 becomes "a:2,B:1".
        var extrasPart = string.Join(
            ",",
            extras
                .Select(e => $"{e.Alias}:{e.ParameterValue}")
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase));

        // Declared cost keeps only two decimals, while weight and sizes keep three. A null cost
        // becomes an empty segment rather than "0", so "no cost" and "zero cost" give different
        // keys.
        return string.Join("|",
            tariffCode.Trim(),
            weightKg.ToString("0.###", CultureInfo.InvariantCulture),
            lengthCm.ToString("0.###", CultureInfo.InvariantCulture),
            widthCm.ToString("0.###", CultureInfo.InvariantCulture),
            heightCm.ToString("0.###", CultureInfo.InvariantCulture),
            declaredCost?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
            toDoor ? "door" : "office",
            (pickupOfficeUuid ?? "").Trim(),
            (doorAddress ?? "").Trim(),
            (senderContragentId ?? "").Trim(),
            (receiverContragentId ?? "").Trim(),
            extrasPart);
    }

    /// <summary>
    /// Stores the fingerprint and message of a failed create as a pair. It then re-raises the hint,
    /// hint-visibility and tooltip properties and GoNext's can-execute, so the finalize step
    /// re-reads the stored pair.
    /// </summary>
    private void BlockCreateRetry(string fingerprint, string message)
    {
        _blockedCreateFingerprint = fingerprint;
        _blockedCreateMessage = message;
        NotifyCreateFailUi();
    }

    private void ClearCreateFailBlock()
    {
        // When nothing is stored there is nothing to clear, so the early return skips a round of
        // UI notifications.
        if (_blockedCreateFingerprint is null && _blockedCreateMessage is null)
            return;

        _blockedCreateFingerprint = null;
        _blockedCreateMessage = null;
        NotifyCreateFailUi();
    }

    private void NotifyCreateFailUi()
    {
        OnPropertyChanged(nameof(FinalizeCreateBlockedHint));
        OnPropertyChanged(nameof(ShowFinalizeCreateBlockedHint));
        OnPropertyChanged(nameof(GoNextToolTip));
        GoNextCommand.NotifyCanExecuteChanged();
    }

    private static void ShowCreateOrderFailDialog(string message)
    {
        // Shows a modal error owned by the application's main window, with the failure message as
        // the body.
        TorrirelDialog.ShowError(Application.Current.MainWindow, "Не удалось создать заказ", message, "Закрыть");
    }

    /// <summary>
    /// Opens the card for a newly created order. It first builds a summary from the wizard fields
    /// and caches it without letting cache errors stop it. It then prefers server details, then
    /// cached details, then that summary. It returns true once navigation is done. Returns false on
    /// any exception; an expired session also triggers session recovery.
    /// </summary>
    private async Task<bool> OpenCreatedOrderAsync(string orderNumber)
    {
        try
        {
            // The sender name and phone fall back to the client contact fields when the party
            // fields are blank. Names are trimmed but phones are kept as typed. A blank value on
            // both sides becomes null.
            var fromWizard = new OrderSummary
            {
                OrderNumber = orderNumber,
                Status = "Создан",
                RecipientMasked = string.IsNullOrWhiteSpace(PartyReceiverFullName) ? null : PartyReceiverFullName.Trim(),
                RecipientPhone = string.IsNullOrWhiteSpace(PartyReceiverPhone) ? null : PartyReceiverPhone,
                SenderMasked = string.IsNullOrWhiteSpace(PartySenderFullName)
                    ? (string.IsNullOrWhiteSpace(ClientContactName) ? null : ClientContactName.Trim())
                    : PartySenderFullName.Trim(),
                SenderPhone = string.IsNullOrWhiteSpace(PartySenderPhone)
                    ? (string.IsNullOrWhiteSpace(ClientPhone) ? null : ClientPhone)
                    : PartySenderPhone,
                IsReady = false
            };

            // The cache write has its own try block, so a cache failure cannot skip loading
            // details or navigating.
            try { await _orderService.CacheCreatedOutboundAsync(fromWizard); } catch { /* кэш не критичен */ }

            OrderSummary? details = await _orderService.LoadDetailsAsync(orderNumber);
            // Fallback chain: first server details, then the cached copy, then the summary built
            // from the wizard. Because of the last step, details is never null below.
            if (details is null)
                details = await _orderService.TryGetCachedDetailsAsync(orderNumber) ?? fromWizard;

            // The wizard's party values are always passed to WithParties, whichever source
            // supplied the rest of the details.
            details = details.WithParties(
                fromWizard.RecipientMasked,
                fromWizard.RecipientPhone,
                fromWizard.SenderMasked,
                fromWizard.SenderPhone);

            // The current order is set before navigating, so the order card sees the new order
            // when it is shown. The refresh then runs after the page switch.
            _shell.SetCurrentOrder(details);
            _navigation.NavigateTo(NavigationPage.OrderCard, NavigationPage.CreateOrder);
            _shell.RefreshCurrentView();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            _sessionRecovery.RequestRecovery();
            return false;
        }
        catch
        {
            // Any other failure is reported only as false. No message is shown here, so the caller
            // decides how to react.
            return false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSearchSenderParty))]
    private async Task SearchSenderParty()
    {
        // A city argument is passed here, but for the sender the search method replaces it with
        // SenderCityUuid after the sender context has loaded.
        await SearchContragentPartyAsync(
            isSender: true,
            phone: PartySenderPhone,
            cityUuid: SenderCityUuid,
            clientType: ContragentClientType.Sender);
    }

    /// <summary>
    /// Copies the client's phone into the sender phone when the sender has no usable number. It
    /// then starts a sender lookup unless one has already run or a sender is already chosen.
    /// </summary>
    private void TryPrefillAndSearchSenderFromClientPhone()
    {
        if (!CreateOrderWizard.HasUsablePhone(PartySenderPhone) && CreateOrderWizard.HasUsablePhone(ClientPhone))
        {
            // The flag stays set only while the phone is written, and the cached digits are
            // recomputed from the formatted value. This keeps the digits consistent with what is
            // displayed.
            _suppressPartyPhoneReset = true;
            try
            {
                PartySenderPhone = RussianPhoneInput.Format(ClientPhone);
                _partySenderPhoneDigits = RussianPhoneInput.ExtractNationalDigits(PartySenderPhone);
            }
            finally
            {
                _suppressPartyPhoneReset = false;
            }

            SearchSenderPartyCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(PartySenderSearchHint));
        }

        // Auto-search runs only when a search is allowed and has not happened, nothing was
        // resolved and no contragent id is set. This avoids wiping a selection the user has
        // already made.
        if (CanSearchSenderParty() && !PartySenderSearchDone && !PartySenderResolvedFromSearch &&
            PartySenderContragentId is null)
        {
            // The task is discarded, so this method returns before the lookup finishes.
            _ = SearchSenderParty();
        }
    }

    /// <summary>
    /// A search needs a usable phone, and it is blocked while any lookup or contragent creation is
    /// running for either party.
    /// </summary>
    private bool CanSearchSenderParty() =>
        CreateOrderWizard.HasUsablePhone(PartySenderPhone) &&
        !IsSearchingContragent &&
        !IsCreatingContragent;

    [RelayCommand(CanExecute = nameof(CanSearchReceiverParty))]
    private async Task SearchReceiverParty()
    {
        await SearchContragentPartyAsync(
            isSender: false,
            phone: PartyReceiverPhone,
            cityUuid: ReceiverCityUuid,
            clientType: ContragentClientType.Receiver);
    }

    private bool CanSearchReceiverParty() =>
        CreateOrderWizard.HasUsablePhone(PartyReceiverPhone) &&
        !IsSearchingContragent &&
        !IsCreatingContragent;

    /// <summary>
    /// Creating a receiver also needs the create form to be visible and a full name that
    /// RussianPersonName.TrySplit accepts.
    /// </summary>
    private bool CanCreateReceiverContragent() =>
        ShowReceiverCreateForm &&
        CreateOrderWizard.HasUsablePhone(PartyReceiverPhone) &&
        RussianPersonName.TrySplit(PartyReceiverFullName, out _) &&
        !IsSearchingContragent &&
        !IsCreatingContragent;

    /// <summary>
    /// Cuts the text to max characters and adds an ellipsis, so the result can be one character
    /// longer than max. Example: "abcdef" with max 4 gives "abcd…".
    /// </summary>
    private static string TruncateStatus(string value, int max) =>
        value.Length <= max ? value : value[..max] + "…";

    [RelayCommand]
    private void SelectSenderContragent(ContragentSuggestion? item)
    {
        // A null item, such as a cleared list selection, is ignored.
        if (item is null)
            return;

        ApplyContragentSelection(isSender: true, item);
    }

    [RelayCommand]
    private void SelectReceiverContragent(ContragentSuggestion? item)
    {
        if (item is null)
            return;

        ApplyContragentSelection(isSender: false, item);
    }

    /// <summary>
    /// Shared lookup for both parties. It needs a city and at least three national phone digits. It
    /// cancels any earlier lookup, queries up to 30 matches, and replaces the matching suggestion
    /// list. Identity fields are cleared before results are applied. One match is applied
    /// automatically; with none or several, only a status message is shown.
    /// </summary>
    private async Task SearchContragentPartyAsync(
        bool isSender,
        string? phone,
        string? cityUuid,
        ContragentClientType clientType)
    {
        if (isSender)
            await EnsureSenderContextAsync();

        // For the sender, the city comes from the freshly ensured sender context, and the argument
        // is ignored.
        if (isSender)
            cityUuid = SenderCityUuid;

        if (string.IsNullOrWhiteSpace(cityUuid))
        {
            StatusMessage = isSender
                ? "Нет города отправителя (офис) — войдите снова или дождитесь загрузки офиса"
                : "Сначала выберите город получателя на шаге «Куда»";
            return;
        }

        // Only national digits count toward the minimum. For example, a number where just "91" has
        // been typed gives two digits and stops with a hint.
        var digits = RussianPhoneInput.ExtractNationalDigits(phone);
        if (digits.Length < 3)
        {
            StatusMessage = "Введите больше цифр телефона для поиска";
            return;
        }

        // Sender and receiver lookups share one token source, so starting either one cancels an
        // earlier lookup for the other party too.
        _contragentSearchCts?.Cancel();
        _contragentSearchCts = new CancellationTokenSource();
        var ct = _contragentSearchCts.Token;

        // Searching is flagged before the call, and all three party commands re-check can-execute
        // so their buttons are disabled during the lookup.
        IsSearchingContragent = true;
        SearchSenderPartyCommand.NotifyCanExecuteChanged();
        SearchReceiverPartyCommand.NotifyCanExecuteChanged();
        CreateReceiverContragentCommand.NotifyCanExecuteChanged();

        try
        {
            var results = await _contragents.SearchAsync(
                new ContragentAutocompleteRequest
                {
                    PhoneDigits = digits,
                    CityUuid = cityUuid,
                    ClientType = clientType,
                    Limit = 30
                },
                ct);

            // A newer search or an invalidation may cancel this token while the call is in flight.
            // In that case the results are dropped without touching any fields.
            if (ct.IsCancellationRequested)
                return;

            if (isSender)
            {
                SenderContragentSuggestions.Clear();
                foreach (var item in results)
                    SenderContragentSuggestions.Add(item);

                OnPropertyChanged(nameof(ShowSenderContragentSuggestions));
                // Old name and passport values are wiped and the id reset before any selection, so
                // a previous party's data cannot remain next to new results.
                ClearSenderPartyIdentityFields();
                PartySenderContragentId = null;
                PartySenderResolvedFromSearch = false;
                PartySenderSearchDone = true;

                // One result is applied at once, zero results gives a "not found" hint, and
                // several results ask the user to pick from the list.
                if (results.Count == 1)
                {
                    ApplyContragentSelection(isSender: true, results[0]);
                    StatusMessage = "Отправитель найден в базе СДЭК";
                }
                else if (results.Count == 0)
                {
                    StatusMessage = "Отправитель не найден — нового клиента пока оформляйте в ЭК5 или завершите консультацию";
                }
                else
                {
                    StatusMessage = $"Найдено отправителей: {results.Count} — выберите из списка";
                }
            }
            else
            {
                ReceiverContragentSuggestions.Clear();
                foreach (var item in results)
                    ReceiverContragentSuggestions.Add(item);

                OnPropertyChanged(nameof(ShowReceiverContragentSuggestions));
                // Only the receiver's full name is cleared, because the receiver carries no
                // passport fields here.
                ClearReceiverPartyIdentityFields();
                PartyReceiverContragentId = null;
                PartyReceiverResolvedFromSearch = false;
                PartyReceiverSearchDone = true;

                if (results.Count == 1)
                {
                    ApplyContragentSelection(isSender: false, results[0]);
                    StatusMessage = "Получатель найден в базе СДЭК";
                }
                else if (results.Count == 0)
                {
                    StatusMessage = "Получатель не найден — введите ФИО и нажмите «Создать клиента»";
                }
                else
                {
                    StatusMessage = $"Найдено получателей: {results.Count} — выберите из списка";
                }
            }

            OnPropertyChanged(nameof(PartySenderSearchHint));
            OnPropertyChanged(nameof(PartyReceiverSearchHint));
            // Both hints are raised whichever party was searched, and GoNext is re-checked because
            // a resolved party can change whether the step may proceed.
            GoNextCommand.NotifyCanExecuteChanged();
        }
        catch (OperationCanceledException)
        {
            // A cancelled lookup returns quietly; the finally block still clears the searching
            // flag.
            return;
        }
        catch (UnauthorizedAccessException)
        {
            StatusMessage = "Сессия истекла — войдите снова, чтобы искать клиента";
            _sessionRecovery.RequestRecovery();
            return;
        }
        catch (Exception)
        {
            // A general failure still marks the search as done but not resolved, so the user can
            // go on filling the fields by hand.
            StatusMessage = "Не удалось найти в базе СДЭК — попробуйте ещё раз или заполните вручную";
            if (isSender)
            {
                PartySenderSearchDone = true;
                PartySenderResolvedFromSearch = false;
            }
            else
            {
                PartyReceiverSearchDone = true;
                PartyReceiverResolvedFromSearch = false;
            }
        }
        finally
        {
            // Always runs, so the search buttons are re-enabled after success, failure or
            // cancellation.
            IsSearchingContragent = false;
            SearchSenderPartyCommand.NotifyCanExecuteChanged();
            SearchReceiverPartyCommand.NotifyCanExecuteChanged();
            CreateReceiverContragentCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Writes the chosen suggestion into the party fields while the phone-reset suppress flag is
    /// set. The phone is overwritten only when the suggestion has one, and the cached digits are
    /// then taken from whatever phone is finally set. Only the sender receives passport data;
    /// missing series or number become empty strings.
    /// </summary>
    private void ApplyContragentSelection(bool isSender, ContragentSuggestion item)
    {
        _suppressPartyPhoneReset = true;
        try
        {
            if (isSender)
            {
                PartySenderContragentId = item.ContragentId;
                PartySenderFullName = item.ContragentName;
                if (!string.IsNullOrWhiteSpace(item.PrimaryPhone))
                    PartySenderPhone = RussianPhoneInput.Format(item.PrimaryPhone!);
                PartySenderPassportSeries = item.PassportSeries ?? string.Empty;
                PartySenderPassportNumber = item.PassportNumber ?? string.Empty;
                PartySenderResolvedFromSearch = true;
                PartySenderSearchDone = true;
                _partySenderPhoneDigits = RussianPhoneInput.ExtractNationalDigits(PartySenderPhone);
            }
            else
            {
                PartyReceiverContragentId = item.ContragentId;
                PartyReceiverFullName = item.ContragentName;
                if (!string.IsNullOrWhiteSpace(item.PrimaryPhone))
                    PartyReceiverPhone = RussianPhoneInput.Format(item.PrimaryPhone!);
                PartyReceiverResolvedFromSearch = true;
                PartyReceiverSearchDone = true;
                _partyReceiverPhoneDigits = RussianPhoneInput.ExtractNationalDigits(PartyReceiverPhone);
            }
        }
        finally
        {
            _suppressPartyPhoneReset = false;
        }

        GoNextCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PartySenderSearchHint));
        OnPropertyChanged(nameof(PartyReceiverSearchHint));
    }

    [RelayCommand]
    private void ClearPickupOffice()
    {
        // Clearing from the UI also empties the search text.
        ClearPickupOfficeSelection(clearQuery: true);
    }

    /// <summary>
    /// Stores the chosen office's id and code. The display name is "code · address" when an address
    /// exists, otherwise the office name: code "A1" with address "Main St 5" gives "A1 · Main St
    /// 5".
    /// </summary>
    [RelayCommand]
    private void SelectPickupOffice(OfficeSuggestion? office)
    {
        if (office is null)
            return;

        FinalizePickupOfficeUuid = office.OfficeId;
        FinalizePickupOfficeCode = office.Code;
        FinalizePickupOfficeName = string.IsNullOrWhiteSpace(office.Address)
            ? office.Name
            : $"{office.Code} · {office.Address}";

        // The query is set to the office label while searching is suppressed, so this write is not
        // taken as new search input.
        _suppressPickupOfficeQuerySearch = true;
        try
        {
            FinalizePickupOfficeQuery = office.ListLabel;
        }
        finally
        {
            _suppressPickupOfficeQuerySearch = false;
        }

        // The suggestion list is emptied once an office is picked, and the visibility, hint and
        // GoNext states are refreshed.
        PickupOfficeSuggestions.Clear();
        OnPropertyChanged(nameof(ShowPickupOfficeSuggestions));
        OnPropertyChanged(nameof(ShowClearPickupOffice));
        OnPropertyChanged(nameof(ShowPickupOfficeSelectedCard));
        OnPropertyChanged(nameof(PickupOfficeSearchHint));
        GoNextCommand.NotifyCanExecuteChanged();
        StatusMessage = "Пункт выдачи: " + office.ListLabel;
    }

    /// <summary>
    /// Поиск пункта выдачи как отдельного шага после тарифа: всегда в городе получателя, без глобального списка.
    /// </summary>
    private async Task SearchPickupOfficeAsync(bool autoOnEnter)
    {
        // Does nothing when the chosen delivery needs no pickup office.
        if (!FinalizeNeedsPickupOffice)
            return;

        // A manual search stops once an office is chosen. The automatic search on entering the
        // step runs regardless.
        if (!autoOnEnter && !string.IsNullOrWhiteSpace(FinalizePickupOfficeUuid))
            return;

        // The receiver city code is resolved first. The service id comes from the selected general
        // service, otherwise from the selected tariff quote.
        await EnsureReceiverCityEk4CodeAsync();
        var cityCode = ReceiverCityEk4Code;
        var serviceId = SelectedEk5GeneralServiceId ?? FindSelectedTariffQuote()?.GeneralServiceId;

        if (string.IsNullOrWhiteSpace(cityCode) || string.IsNullOrWhiteSpace(serviceId))
        {
            StatusMessage = string.IsNullOrWhiteSpace(cityCode)
                ? "Не удалось определить код города для поиска пунктов — выберите город снова"
                : "Нет данных тарифа для поиска пунктов — вернитесь к выбору способа доставки";
            return;
        }

        // Sizes that cannot be parsed are sent as zero rather than stopping the search.
        if (!CreateOrderWizard.TryParsePackageDimensionsCm(
                EstimatedLengthCm,
                EstimatedWidthCm,
                EstimatedHeightCm,
                out var length,
                out var width,
                out var height))
        {
            length = width = height = 0m;
        }

        // The previous search is cancelled and disposed before a new source is stored. The local
        // cts keeps this call tied to its own token.
        _pickupOfficeSearchCts?.Cancel();
        _pickupOfficeSearchCts?.Dispose();
        var cts = new CancellationTokenSource();
        _pickupOfficeSearchCts = cts;
        var ct = cts.Token;

        try
        {
            // Manual searches wait 300 ms first. A keystroke within that time starts a new call,
            // which cancels this delay, so only the last input reaches the server.
            if (!autoOnEnter)
                await Task.Delay(300, ct);

            if (ct.IsCancellationRequested)
                return;

            // Checked again after the delay, because an office may have been picked while this
            // call was waiting.
            if (!autoOnEnter && !string.IsNullOrWhiteSpace(FinalizePickupOfficeUuid))
                return;

            IsSearchingPickupOffice = true;
            OnPropertyChanged(nameof(PickupOfficeSearchHint));

            var term = FinalizePickupOfficeQuery?.Trim() ?? string.Empty;
            // If cleaning leaves fewer than two characters, the raw trimmed text is used instead.
            // An empty term passes through as empty.
            var cleanedTerm = CitySearchQueryNormalizer.Clean(term);
            if (cleanedTerm.Length < 2)
                cleanedTerm = term;

            // Only hand-out offices in the receiver city are requested, up to 30. An unparsed
            // weight defaults to 0.1 kg.
            var raw = await _offices.SearchAsync(
                new OfficeAutocompleteRequest
                {
                    CityCode = cityCode,
                    GeneralServiceId = serviceId,
                    WeightKg = ParsedEstimatedWeightKg ?? 0.1m,
                    LengthCm = length,
                    WidthCm = width,
                    HeightCm = height,
                    Term = cleanedTerm,
                    Limit = 30,
                    IsHandOut = true,
                    IsReception = false
                },
                ct);

            if (ct.IsCancellationRequested)
                return;

            // Results that arrive after a manual selection are dropped, so the chosen office's
            // list is not refilled.
            if (!string.IsNullOrWhiteSpace(FinalizePickupOfficeUuid) && !autoOnEnter)
                return;

            PickupOfficeSuggestions.Clear();
            // The server results are filtered and ranked against the cleaned term before they are
            // shown.
            foreach (var item in OfficeAutocompleteRules.FilterAndRank(raw, cleanedTerm))
                PickupOfficeSuggestions.Add(item);

            OnPropertyChanged(nameof(ShowPickupOfficeSuggestions));

            if (PickupOfficeSuggestions.Count == 0)
            {
                StatusMessage = autoOnEnter
                    ? $"В «{ReceiverCityName}» пункты не найдены — уточните улицу или район в поиске"
                    : "Пункты не найдены — попробуйте другой адрес, название или код";
                return;
            }

            // A manual search with a single match, at least three typed characters and no current
            // selection selects that office directly.
            if (!autoOnEnter &&
                PickupOfficeSuggestions.Count == 1 &&
                cleanedTerm.Length >= 3 &&
                string.IsNullOrWhiteSpace(FinalizePickupOfficeUuid))
            {
                SelectPickupOffice(PickupOfficeSuggestions[0]);
                return;
            }

            StatusMessage = $"Найдено пунктов: {PickupOfficeSuggestions.Count} — выберите из списка";
        }
        catch (UnauthorizedAccessException)
        {
            _sessionRecovery.RequestRecovery();
            StatusMessage = "Сессия истекла — войдите снова и повторите поиск пункта";
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Не удалось загрузить пункты: {ex.Message}";
        }
        finally
        {
            // The flag is reset only for a search that was not cancelled. A cancelled one has been
            // replaced by a newer search, which still owns the flag.
            if (!ct.IsCancellationRequested)
            {
                IsSearchingPickupOffice = false;
                OnPropertyChanged(nameof(PickupOfficeSearchHint));
            }
        }
    }

    /// <summary>
    /// Fills ReceiverCityEk4Code when it is empty and a city name exists. It searches by the short
    /// city name and prefers the result whose uuid matches the receiver city, then any name
    /// containing the query. Errors are swallowed and leave the code empty, which the caller
    /// reports.
    /// </summary>
    private async Task EnsureReceiverCityEk4CodeAsync()
    {
        if (!string.IsNullOrWhiteSpace(ReceiverCityEk4Code) || string.IsNullOrWhiteSpace(ReceiverCityName))
            return;

        try
        {
            var query = LocalityCitySuggestion.ExtractShortName(ReceiverCityName);
            if (query.Length < 2)
                return;

            var results = await _locality.SearchCitiesAsync(query, limit: 10);
            var city = results.FirstOrDefault(c => string.Equals(c.Uuid, ReceiverCityUuid, StringComparison.OrdinalIgnoreCase))
                       ?? results.FirstOrDefault(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(city?.Ek4Code))
                ReceiverCityEk4Code = city.Ek4Code;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the stored office and suggestion list. With clearQuery false, the typed text is kept,
    /// so the user can search again from it.
    /// </summary>
    private void ClearPickupOfficeSelection(bool clearQuery)
    {
        FinalizePickupOfficeUuid = null;
        FinalizePickupOfficeCode = string.Empty;
        FinalizePickupOfficeName = string.Empty;

        if (clearQuery)
        {
            _suppressPickupOfficeQuerySearch = true;
            try
            {
                FinalizePickupOfficeQuery = string.Empty;
            }
            finally
            {
                _suppressPickupOfficeQuerySearch = false;
            }
        }

        PickupOfficeSuggestions.Clear();
        OnPropertyChanged(nameof(ShowPickupOfficeSuggestions));
        OnPropertyChanged(nameof(ShowClearPickupOffice));
        OnPropertyChanged(nameof(ShowPickupOfficeSelectedCard));
        OnPropertyChanged(nameof(PickupOfficeSearchHint));
        GoNextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Copies the sender's name and phone into the client contact fields only when they hold a
    /// value, so blanks never erase an existing contact. It then refreshes every finalize property
    /// that depends on them.
    /// </summary>
    private void SyncClientContactFromSenderParty()
    {
        if (!string.IsNullOrWhiteSpace(PartySenderFullName))
            ClientContactName = PartySenderFullName.Trim();
        if (CreateOrderWizard.HasUsablePhone(PartySenderPhone))
            ClientPhone = RussianPhoneInput.Format(PartySenderPhone);

        OnPropertyChanged(nameof(ShowFinalizeSenderContactEdit));
        OnPropertyChanged(nameof(ShowFinalizeSenderContactReadonly));
        OnPropertyChanged(nameof(FinalizeSenderContactSummary));
        OnPropertyChanged(nameof(ClientContactHint));
        OnPropertyChanged(nameof(FinalizeCreateBlockedHint));
        OnPropertyChanged(nameof(ShowFinalizeCreateBlockedHint));
        OnPropertyChanged(nameof(GoNextToolTip));
        GoNextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Joins the trimmed name and phone with " · ". Only a name gives the name, only a phone gives
    /// the phone, and neither gives "—".
    /// </summary>
    private static string? FormatPersonLine(string? name, string? phone)
    {
        var n = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        var p = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
        if (n is null && p is null)
            return "—";
        if (n is null)
            return p;
        if (p is null)
            return n;
        return n + " · " + p;
    }

    /// <summary>
    /// Returns early when no search, selection, suggestions or identity data exist, so typing a
    /// first phone produces no status message. Otherwise it cancels the shared lookup and resets
    /// the sender to a "not searched" state.
    /// </summary>
    private void InvalidateSenderPartySearch()
    {
        if (!PartySenderSearchDone
            && !PartySenderResolvedFromSearch
            && PartySenderContragentId is null
            && SenderContragentSuggestions.Count == 0
            && string.IsNullOrWhiteSpace(PartySenderFullName)
            && string.IsNullOrWhiteSpace(PartySenderPassportSeries)
            && string.IsNullOrWhiteSpace(PartySenderPassportNumber))
        {
            return;
        }

        _contragentSearchCts?.Cancel();
        PartySenderResolvedFromSearch = false;
        PartySenderContragentId = null;
        PartySenderSearchDone = false;
        ClearSenderPartyIdentityFields();
        SenderContragentSuggestions.Clear();
        OnPropertyChanged(nameof(ShowSenderContragentSuggestions));
        OnPropertyChanged(nameof(ShowSenderCreateForm));
        OnPropertyChanged(nameof(ShowSenderFoundCard));
        OnPropertyChanged(nameof(PartySenderSearchHint));
        StatusMessage = "Телефон отправителя изменён — нажмите «Найти»";
        GoNextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Same reset as for the sender, except the receiver has no passport fields to check or clear.
    /// </summary>
    private void InvalidateReceiverPartySearch()
    {
        if (!PartyReceiverSearchDone
            && !PartyReceiverResolvedFromSearch
            && PartyReceiverContragentId is null
            && ReceiverContragentSuggestions.Count == 0
            && string.IsNullOrWhiteSpace(PartyReceiverFullName))
        {
            return;
        }

        _contragentSearchCts?.Cancel();
        PartyReceiverResolvedFromSearch = false;
        PartyReceiverContragentId = null;
        PartyReceiverSearchDone = false;
        ClearReceiverPartyIdentityFields();
        ReceiverContragentSuggestions.Clear();
        OnPropertyChanged(nameof(ShowReceiverContragentSuggestions));
        OnPropertyChanged(nameof(ShowReceiverCreateForm));
        OnPropertyChanged(nameof(ShowReceiverFoundCard));
        OnPropertyChanged(nameof(PartyReceiverSearchHint));
        StatusMessage = "Телефон получателя изменён — нажмите «Найти»";
        GoNextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Sender identity is the name and both passport parts; the phone is left alone.
    /// </summary>
    private void ClearSenderPartyIdentityFields()
    {
        PartySenderFullName = string.Empty;
        PartySenderPassportSeries = string.Empty;
        PartySenderPassportNumber = string.Empty;
    }

    private void ClearReceiverPartyIdentityFields()
    {
        PartyReceiverFullName = string.Empty;
    }

    /// <summary>
    /// Asks for a required reason and, optionally, a contact for closing without an order. A
    /// cancelled prompt or a blank reason leaves the wizard as it is. Otherwise the reason and
    /// contact are saved and the checklist is completed with the consultation outcome.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFinishConsultation))]
    private void FinishConsultation()
    {
        var contactName = CreateOrderWizard.ResolveSenderContactName(PartySenderFullName, ClientContactName);
        var contactPhone = CreateOrderWizard.ResolveSenderContactPhone(PartySenderPhone, ClientPhone);
        var needName = CreateOrderWizard.NeedsFinishContactName(PartySenderFullName, ClientContactName);
        var needPhone = CreateOrderWizard.NeedsFinishContactPhone(PartySenderPhone, ClientPhone);

        // When a name or phone is still needed, its field opens empty. Otherwise it is prefilled
        // with the resolved contact value.
        var prompt = TorrirelDialog.PromptFinishWithoutOrder(
            Application.Current.MainWindow,
            "Завершить без отправки",
            "Укажите причину, почему отправку сейчас не создали (обязательно).\n" +
            "Например: перезвонит, думает, нет размеров, только спросил цену.\n" +
            "ФИО и телефон — по желанию, если ещё не указывали на шагах.",
            ConsultationCloseReason,
            needName,
            needName ? null : contactName,
            needPhone,
            needPhone ? null : contactPhone);

        if (prompt is null || !CreateOrderWizard.HasConsultationCloseReason(prompt.Reason))
            return;

        ConsultationCloseReason = prompt.Reason;
        ApplyOptionalFinishContact(prompt.ContactName, prompt.ContactPhone);
        CompleteAndSaveChecklist(CreateOrderWizardOutcome.ConsultationDone);
    }

    /// <summary>
    /// Fills the client name or phone from the prompt only when neither the party field nor the
    /// client field already holds one, so earlier entries are never overwritten.
    /// </summary>
    private void ApplyOptionalFinishContact(string? contactName, string? contactPhone)
    {
        if (!string.IsNullOrWhiteSpace(contactName)
            && string.IsNullOrWhiteSpace(PartySenderFullName)
            && string.IsNullOrWhiteSpace(ClientContactName))
        {
            ClientContactName = contactName.Trim();
        }

        if (CreateOrderWizard.HasUsablePhone(contactPhone)
            && !CreateOrderWizard.HasUsablePhone(PartySenderPhone)
            && !CreateOrderWizard.HasUsablePhone(ClientPhone))
        {
            ClientPhone = RussianPhoneInput.Format(contactPhone!);
        }
    }
}
