/*
 * Partial view-model code for an order-creation wizard. It drives the wizard's steps: scenario,
 * sender type, dangerous-goods and tariff choices, and stepping forward, which can divert
 * multi-place parcels to a handoff. It keeps the tariff-offer screen in step with the cached quote
 * list _allLoadedTariffs, which is filtered into AvailableTariffs and feeds the banners and the
 * manager's offer script. It loads the sender's office and city from the user profile once. It
 * runs a debounced, cancellable receiver-city search. It builds a fingerprint of the create
 * request so that a failed create cannot be resent unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.App.Services;
using QualaTec.Core.Auth;
using QualaTec.Core.Orders;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// Empty outside the TariffOffer phase, so the banner cannot show on other steps even if the
    /// cached quotes would produce text.
    /// </summary>
    public string DominatedExpressWarehouseHiddenBanner =>
        Phase == CreateOrderPhase.TariffOffer
            ? CreateOrderWizard.GetDominatedExpressWarehouseHiddenBanner(
                _allLoadedTariffs,
                IsQuoteBlockedExceptMagistral)
            : string.Empty;

    /// <summary>
    /// Derived only from the banner text, so whitespace-only text hides the banner too.
    /// </summary>
    public bool ShowDominatedExpressWarehouseHiddenBanner =>
        !string.IsNullOrWhiteSpace(DominatedExpressWarehouseHiddenBanner);

    private void ApplyTariffFilter()
    {
        // The visible list is rebuilt from the full cache each time: a quote appears only if it
        // matches the tariff type filter and is not blocked.
        AvailableTariffs.Clear();
        foreach (var q in _allLoadedTariffs.Where(q =>
                     CreateOrderWizard.MatchesTariffListFilter(q, TariffListFilter)
                     && !IsQuoteBlocked(q)))
            AvailableTariffs.Add(q);
        // These properties are computed from the quote list, and the UI re-reads them only when
        // told, so each rebuild of the list raises their change notifications.
        OnPropertyChanged(nameof(FilteredTariffsCountLabel));
        OnPropertyChanged(nameof(PosylochkaFitBanner));
        OnPropertyChanged(nameof(ShowPosylochkaFitBanner));
        OnPropertyChanged(nameof(MagistralExpressHiddenBanner));
        OnPropertyChanged(nameof(ShowMagistralExpressHiddenBanner));
        OnPropertyChanged(nameof(DominatedExpressWarehouseHiddenBanner));
        OnPropertyChanged(nameof(ShowDominatedExpressWarehouseHiddenBanner));
        NotifyTariffOfferAlertsChanged();
        RefreshTariffSelectionFlags();
        // The offer script is rebuilt from the full cache minus blocked quotes, not from
        // AvailableTariffs, so the tariff type filter does not change what the manager's script
        // offers.
        RefreshManagerOfferScript();
    }

    private void RefreshTariffSelectionFlags()
    {
        OnPropertyChanged(nameof(SelectedEk5TariffCode));
        // Raised even though the collection instance is unchanged, so bindings that read the list
        // or the selected code take their values again.
        OnPropertyChanged(nameof(AvailableTariffs));
    }

    private void RefreshAirSpeedAdvantage()
    {
        // The advantage is computed from the list before annotation, and the annotated copy then
        // replaces the cache. The offer script refreshed at the end therefore reads the annotated
        // quotes.
        var advantage = CreateOrderWizard.TryGetAirSpeedAdvantage(
            _allLoadedTariffs, DangerousGoodsChoice, UnpackagedFood);
        _allLoadedTariffs = CreateOrderWizard
            .AnnotateAirSpeedNotes(_allLoadedTariffs, advantage).ToList();
        // A null advantage only empties the banner; the cache is still replaced through
        // AnnotateAirSpeedNotes with a null advantage.
        AirSpeedAdvantageBanner = advantage == null
            ? string.Empty
            : CreateOrderWizard.FormatAirSpeedAdvantageBanner(advantage);
        OnPropertyChanged(nameof(AirSpeedAdvantageBanner));
        OnPropertyChanged(nameof(ShowAirSpeedAdvantage));
        RefreshManagerOfferScript();
    }

    private void RefreshManagerOfferScript()
    {
        var offered = _allLoadedTariffs.Where(q => !IsQuoteBlocked(q)).ToList();
        decimal? weight = null;
        if (CreateOrderWizard.TryParseWeightKg(EstimatedWeightKg, out var wp))
            weight = wp;
        IReadOnlyDictionary<string, decimal> speakCosts = null;
        // Speaking costs are used only when every offered quote has an entry under its
        // TariffOfferKey. For example, with 3 offered quotes and costs for 2, speakCosts stays
        // null and the interim text below is used. With no offered quotes it also stays null.
        if (offered.Count > 0 && offered.All(q => _offerSpeakCosts.ContainsKey(CreateOrderWizard.TariffOfferKey(q))))
            speakCosts = _offerSpeakCosts;
        var posylochkaOnly = CreateOrderWizard.IsOnlyPosylochkaAvailable(offered);
        // Compared before assigning, so the batch of coaching notifications is raised only when
        // the only-Posylochka state really flips.
        if (IsOnlyPosylochkaTariffOffer != posylochkaOnly)
        {
            IsOnlyPosylochkaTariffOffer = posylochkaOnly;
            NotifyOnlyPosylochkaCoachingChanged();
        }
        var offer = CreateOrderWizard.TryBuildManagerOfferScript(offered, weight, speakCosts);
        if (offer == null)
        {
            ManagerOfferScriptText = string.Empty;
            ManagerOfferPriceRangeText = string.Empty;
        }
        else if (speakCosts == null && offered.Count > 0)
        {
            ManagerOfferPriceRangeText = offer.PriceRangeLine + " (уточняем со страховкой…)";
            ManagerOfferScriptText =
                ManagerOfferPriceRangeText + "\n\n" + offer.PitchLine + "\n\n" +
                string.Join("\n", new[] { offer.FastestLine, offer.MostConvenientLine, offer.LowestPriceLine }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
        }
        else
        {
            ManagerOfferPriceRangeText = offer.PriceRangeLine;
            ManagerOfferScriptText = offer.FullText;
        }
        OnPropertyChanged(nameof(ManagerOfferScriptText));
        OnPropertyChanged(nameof(ManagerOfferPriceRangeText));
        OnPropertyChanged(nameof(ShowManagerOfferScript));
        OnPropertyChanged(nameof(ShowManagerOfferPriceRange));
    }

    /// <summary>
    /// Every property listed here changes its text with IsOnlyPosylochkaTariffOffer, so whenever
    /// the flag changes they must all be re-raised together.
    /// </summary>
    private void NotifyOnlyPosylochkaCoachingChanged()
    {
        OnPropertyChanged(nameof(IsOnlyPosylochkaTariffOffer));
        OnPropertyChanged(nameof(TariffOfferPriorityBanner));
        OnPropertyChanged(nameof(DeliveryModeManagerHint));
        OnPropertyChanged(nameof(TariffManagerPitchTitle));
        OnPropertyChanged(nameof(TariffManagerPitchBody));
        OnPropertyChanged(nameof(TariffDoorVsPickupHint));
        OnPropertyChanged(nameof(TariffCompareHint));
        OnPropertyChanged(nameof(ShowTariffCompareHint));
        OnPropertyChanged(nameof(OfferedDoorFirstLabel));
        OnPropertyChanged(nameof(NamedTariffOptionsLabel));
        OnPropertyChanged(nameof(EmphasizedSpeedAndModeLabel));
        OnPropertyChanged(nameof(PhaseInstruction));
    }

    /// <summary>
    /// Resets the air-speed banner, the offer script and the only-Posylochka flag;
    /// _allLoadedTariffs is left as it is.
    /// </summary>
    private void ClearAirSpeedAdvantage()
    {
        AirSpeedAdvantageBanner = string.Empty;
        OnPropertyChanged(nameof(AirSpeedAdvantageBanner));
        OnPropertyChanged(nameof(ShowAirSpeedAdvantage));
        ManagerOfferScriptText = string.Empty;
        ManagerOfferPriceRangeText = string.Empty;
        OnPropertyChanged(nameof(ManagerOfferScriptText));
        OnPropertyChanged(nameof(ManagerOfferPriceRangeText));
        OnPropertyChanged(nameof(ShowManagerOfferScript));
        OnPropertyChanged(nameof(ShowManagerOfferPriceRange));
        if (IsOnlyPosylochkaTariffOffer)
        {
            IsOnlyPosylochkaTariffOffer = false;
            NotifyOnlyPosylochkaCoachingChanged();
        }
    }

    private async Task EnsureSenderContextAsync()
    {
        // Skips work once a load has finished with an office id. A null profile or a failed
        // profile call leaves _senderContextLoaded false, so the next call tries again.
        if (_senderContextLoaded && !string.IsNullOrWhiteSpace(SenderOfficeUuid))
            return;
        try
        {
            var profile = await _auth.GetCurrentUserProfileAsync();
            if (profile is null)
            {
                SenderOfficeLabel = "Офис не определён — войдите снова";
                return;
            }
            SenderOfficeUuid = profile.OfficeUuid;
            SenderOfficeCode = profile.OfficeCode;
            SenderCityName = profile.OfficeCity;
            SenderOfficeLabel = BuildSenderOfficeLabel(profile.OfficeCode, profile.OfficeCity);
            // Profile values are set first, so the label already shows the profile's city if the
            // city search below fails or finds nothing.
            if (!string.IsNullOrWhiteSpace(profile.OfficeCity))
            {
                try
                {
                    // Уточняем город отправителя поиском по имени
                    var senderCities = await _locality.SearchCitiesAsync(profile.OfficeCity, 10);
                    var senderMatch = PickBestCityMatch(senderCities, profile.OfficeCity);
                    if (senderMatch is not null)
                    {
                        SenderCityUuid = senderMatch.Uuid;
                        SenderCityName = senderMatch.ShortName ?? senderMatch.Name;
                        SenderOfficeLabel = BuildSenderOfficeLabel(profile.OfficeCode, SenderCityName);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Rethrown so the outer handler sets the expired-session label and requests
                    // session recovery; any other search failure is ignored, and the load still
                    // counts as done.
                    throw;
                }
                catch
                {
                    // Профиль уже содержит офис и город; поиск не критичен.
                }
            }
            _senderContextLoaded = true;
        }
        catch (UnauthorizedAccessException)
        {
            SenderOfficeLabel = "Сессия истекла — не удалось загрузить офис";
            _sessionRecovery.RequestRecovery(null);
        }
        catch
        {
            // Rebuilds the label from whatever code and city were set before the failure; the
            // helper's fallbacks cover null values.
            SenderOfficeLabel = BuildSenderOfficeLabel(SenderOfficeCode, SenderCityName);
        }
    }

    private async Task SearchReceiverCitiesAsync(string query)
    {
        // Cancels the previous search, so only the newest query can write suggestions; the older
        // task then stops at its cancellation checks.
        _citySearchCts?.Cancel();
        _citySearchCts?.Dispose();
        var cts = new CancellationTokenSource();
        _citySearchCts = cts;

        var variants = CitySearchQueryNormalizer.BuildSearchVariants(query);
        // When the normalizer yields no variants, the search is skipped at once, with no delay,
        // and the list is hidden.
        if (variants.Count == 0)
        {
            CitySuggestions.Clear();
            ShowCitySuggestionList = false;
            IsCitySearching = false;
            return;
        }

        try
        {
            // 300 ms debounce: a keystroke within this window cancels the delay. The resulting
            // OperationCanceledException is swallowed below.
            await Task.Delay(300, cts.Token);
            IsCitySearching = true;
            var found = await SearchCitiesWithVariantsAsync(variants, cts.Token);
            if (cts.IsCancellationRequested)
                return;
            // When a receiver city is already chosen and the query text equals its name exactly,
            // no suggestion list is shown.
            if (!string.IsNullOrWhiteSpace(ReceiverCityUuid)
                && string.Equals(ReceiverCityQuery, ReceiverCityName, StringComparison.Ordinal))
            {
                CitySuggestions.Clear();
                ShowCitySuggestionList = false;
                return;
            }
            CitySuggestions.Clear();
            foreach (var city in found)
                CitySuggestions.Add(city);
            ShowCitySuggestionList = CitySuggestions.Count > 0;
            // An empty result gives a hint, and the wording depends on whether the input looks
            // like a pasted office or full-address string rather than a city name.
            if (CitySuggestions.Count == 0)
                StatusMessage = CitySearchQueryNormalizer.LooksLikeOfficeOrFiasPaste(query)
                    ? "Введите короткое название города (не адрес ПВЗ и не полную строку из подсказки)"
                    : "Город не найден — уточните запрос";
            else if (StatusMessage.StartsWith("Город не найден", StringComparison.Ordinal)
                     || StatusMessage.StartsWith("Введите короткое", StringComparison.Ordinal)
                     || StatusMessage.StartsWith("Поиск города", StringComparison.Ordinal)
                     || StatusMessage.StartsWith("Сервер СДЭК отклонил", StringComparison.Ordinal))
                StatusMessage = string.Empty;
        }
        catch (OperationCanceledException)
        {
        }
        catch (UnauthorizedAccessException)
        {
            StatusMessage = "Сессия истекла — поиск города недоступен";
            CitySuggestions.Clear();
            ShowCitySuggestionList = false;
            _sessionRecovery.RequestRecovery(null);
        }
        catch (Exception ex)
        {
            StatusMessage = "Поиск города недоступен: " + FriendlyCitySearchError(ex);
            CitySuggestions.Clear();
            ShowCitySuggestionList = false;
        }
        finally
        {
            // A cancelled run leaves IsCitySearching alone, because the newer search that
            // cancelled it now owns that flag.
            if (!cts.IsCancellationRequested)
                IsCitySearching = false;
        }
    }

    /// <summary>
    /// Tries the query variants in order, up to 30 results each, and stops at the first variant
    /// that yields any city. Example: variant A returns nothing, and variant B returns 3 cities,
    /// two sharing a Uuid. The result is 2 cities, and variant C is never queried. Cancellation
    /// between variants returns what was merged so far.
    /// </summary>
    private async Task<IReadOnlyList<LocalityCitySuggestion>> SearchCitiesWithVariantsAsync(
        IReadOnlyList<string> variants, CancellationToken ct)
    {
        var merged = new List<LocalityCitySuggestion>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var variant in variants)
        {
            if (ct.IsCancellationRequested)
                break;
            var cities = await _locality.SearchCitiesAsync(variant, 30, ct);
            foreach (var city in cities)
            {
                // Deduplicates by Uuid, ignoring case, within the variant that produced results.
                if (seen.Add(city.Uuid))
                    merged.Add(city);
            }
            if (merged.Count > 0)
                break;
        }
        return merged;
    }

    private static string FriendlyCitySearchError(Exception ex)
    {
        if (ex is HttpRequestException httpEx)
        {
            // Only a 403 gets a fixed explanatory text. Everything else, including other HTTP
            // errors, shows the exception message.
            if (httpEx.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return "Сервер СДЭК отклонил запрос. Проверьте интернет и вход в систему, затем попробуйте снова.";
        }
        return ex.Message;
    }

    /// <summary>
    /// Blank parts get placeholders, and set values are trimmed. For example, a null code and the
    /// city " Tver " give "офис, Tver · склад (откуда)".
    /// </summary>
    private static string BuildSenderOfficeLabel(string officeCode, string cityName)
    {
        var code = string.IsNullOrWhiteSpace(officeCode) ? "офис" : officeCode.Trim();
        var city = string.IsNullOrWhiteSpace(cityName) ? "город не указан" : cityName.Trim();
        return $"{code}, {city} · склад (откуда)";
    }

    /// <summary>
    /// Picks one city for the office name in three tiers, each tier taking the first hit. The tiers
    /// are: exact ShortName or Name starting with the name, then Name containing it, then simply
    /// the first candidate. Candidates are narrowed to country code RU when any exist; otherwise
    /// all are used. Returns null only for an empty list.
    /// </summary>
    private static LocalityCitySuggestion? PickBestCityMatch(
        IReadOnlyList<LocalityCitySuggestion> cities,
        string officeCity)
    {
        if (cities.Count == 0)
            return null;

        var needle = officeCity.Trim();
        var ru = cities.Where(c => string.Equals(c.CountryCode, "RU", StringComparison.OrdinalIgnoreCase)).ToList();
        var pool = ru.Count > 0 ? ru : cities.ToList();

        return pool.FirstOrDefault(c =>
                   string.Equals(c.ShortName, needle, StringComparison.OrdinalIgnoreCase)
                   || c.Name.StartsWith(needle, StringComparison.OrdinalIgnoreCase))
               ?? pool.FirstOrDefault(c => c.Name.Contains(needle, StringComparison.OrdinalIgnoreCase))
               ?? pool[0];
    }

    [RelayCommand]
    private void ChooseOrderScenario()
    {
        Scenario = CreateOrderScenarioKind.Order;
        Phase = CreateOrderPhase.QualifySender;
    }

    [RelayCommand]
    private void ChooseConsultationScenario()
    {
        Scenario = CreateOrderScenarioKind.Consultation;
        Phase = CreateOrderPhase.QualifySender;
    }

    [RelayCommand]
    private void ChoosePrivatePerson()
    {
        SenderKind = CreateOrderSenderKind.PrivatePerson;
        Phase = CreateOrderPhase.SafetyRefuse;
    }

    [RelayCommand]
    private void ChooseBusiness()
    {
        SenderKind = CreateOrderSenderKind.Business;
        // Resets the lead check so a business sender must pass it again before FinishBusinessLead
        // can run.
        BusinessLeadPassed = false;
        Phase = CreateOrderPhase.BusinessLead;
    }

    [RelayCommand]
    private void ChooseHasContract()
    {
        SenderKind = CreateOrderSenderKind.HasContract;
        Phase = CreateOrderPhase.BlockedHasContract;
    }

    [RelayCommand]
    private void ContinueAsPrivateFromBusiness()
    {
        SenderKind = CreateOrderSenderKind.PrivatePerson;
        Phase = CreateOrderPhase.SafetyRefuse;
    }

    [RelayCommand]
    private void Restart()
    {
        // The draft is cleared and the state reset before the phase is set back to the first step.
        ClearDraftAsync();
        ResetState();
        Phase = CreateOrderPhase.ChooseScenario;
    }

    [RelayCommand]
    private void RedirectToEk5OrManager() => CompleteAndSaveChecklist(CreateOrderWizardOutcome.RedirectToEk5OrManager);

    [RelayCommand]
    private void RefuseCarriage()
    {
        // The prompt is pre-filled with the previous reason. A null result means the user
        // cancelled, and then nothing is saved.
        var reason = TorrirelDialog.PromptText(
            Application.Current.MainWindow,
            "Отказ в перевозке",
            "Укажите причину отказа (скоропорт, класс 1–8, иное другое):",
            "Отказать",
            "Отмена",
            RefuseReason,
            true);
        if (reason is null)
            return;
        RefuseReason = reason;
        CompleteAndSaveChecklist(CreateOrderWizardOutcome.RefuseCarriage);
    }

    [RelayCommand(CanExecute = nameof(CanFinishBusinessLead))]
    private void FinishBusinessLead() => CompleteAndSaveChecklist(CreateOrderWizardOutcome.BusinessLeadDone);

    /// <summary>
    /// All four conditions are required; a name, phone or organization holding only whitespace
    /// counts as missing.
    /// </summary>
    private bool CanFinishBusinessLead() =>
        BusinessLeadPassed
        && !string.IsNullOrWhiteSpace(LeadContactName)
        && !string.IsNullOrWhiteSpace(LeadPhone)
        && !string.IsNullOrWhiteSpace(LeadOrganization);

    [RelayCommand]
    private void ChooseDangerousGoodsNone()
    {
        DangerousGoodsChoice = CreateOrderDangerousGoodsChoice.None;
        // The choice is set first, so the availability check inside
        // ClearUnavailableTariffSelection sees the new dangerous-goods class.
        ClearUnavailableTariffSelection();
    }

    [RelayCommand]
    private void ChooseDangerousGoodsClass9()
    {
        DangerousGoodsChoice = CreateOrderDangerousGoodsChoice.AllowedClass9;
        ClearUnavailableTariffSelection();
    }

    [RelayCommand]
    private void SelectExpressTariff()
    {
        // Express and Posylochka are guarded by their availability flags; economy and pickup can
        // always be selected here.
        if (!IsExpressTariffAvailable)
            return;
        SelectedTariff = CreateOrderTariffChoice.ExpressToDoor;
    }

    [RelayCommand]
    private void SelectEconomyTariff()
    {
        SelectedTariff = CreateOrderTariffChoice.EconomyToDoor;
    }

    [RelayCommand]
    private void SelectPickupTariff()
    {
        SelectedTariff = CreateOrderTariffChoice.ToPickupPoint;
    }

    [RelayCommand]
    private void SelectPosylochkaTariff()
    {
        if (!IsPosylochkaTariffAvailable)
            return;
        SelectedTariff = CreateOrderTariffChoice.Posylochka;
    }
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task GoNext()
    {
        // On the summary step, Next creates the order and does not advance the phase.
        if (Phase == CreateOrderPhase.FinalizeSummary)
        {
            await CreateOrderAsync();
            return;
        }

        // Contact data is copied from the sender party before leaving this step, so later steps
        // see it.
        if (Phase == CreateOrderPhase.SenderByPhone)
            SyncClientContactFromSenderParty();

        // Многоместное отправление здесь не оформляется — передаём в ЭК5.
        if (Phase == CreateOrderPhase.MeasureEstimate)
        {
            var multiPlace = TorrirelDialog.AskChoice(
                Application.Current.MainWindow,
                "Одно место или несколько?",
                "Подумайте вместе с клиентом.\n\n" +
                "• Одно место — всё едет одной коробкой (или тем, что спокойно упакуете в одну). Так оформляем здесь.\n\n" +
                "• Несколько мест — клиент сдаёт две и больше отдельных коробок/пакетов, которые нельзя " +
                "или не нужно объединять в одно. Это многоместное: в QualaTec так пока не оформляем, только в ЭК5.\n\n" +
                "Если сомневаетесь — лучше уточнить у коллег, чем оформить неверно.",
                "Одно место — далее",
                "Несколько мест — в ЭК5",
                "Назад");
            // The dialog returns three states: null (back or closed) stays on the step, false
            // (several places) hands the order off, and true continues to the next phase.
            if (multiPlace == null)
                return;
            if (multiPlace == false)
            {
                HandOffMultiPlaceToEk5();
                return;
            }
        }

        // A null next phase means there is no linear successor, and the wizard stays where it is.
        var next = CreateOrderWizard.GetNextLinearPhase(Phase);
        if (next is { } nextPhase)
            Phase = nextPhase;
    }

    private void HandOffMultiPlaceToEk5()
    {
        // The close reason is set before the draft is captured and the checklist is saved.
        ConsultationCloseReason = "Многоместное отправление — оформление в ЭК5";
        var handoffReport = CreateOrderEk5HandoffText.Build(
            CaptureDraftState(),
            SenderOfficeLabel,
            SenderCityName);
        TorrirelDialog.ShowCopyableText(
            Application.Current.MainWindow,
            "Многоместное — оформляйте в ЭК5",
            "Чек-лист сохранится. Ниже — уже собранные данные: скопируйте и вставьте в ЭК5, чтобы не спрашивать клиента заново.\n\n" +
            "Если раньше многоместные в ЭК5 не оформляли — попросите помощи в чат-боте сотрудников или у коллег на смене. Не оформляйте наугад.",
            handoffReport);
        CompleteAndSaveChecklist(CreateOrderWizardOutcome.RedirectToEk5OrManager);
    }

    /// <summary>
    /// Blocks only when a fingerprint from a failed create is stored and the current inputs produce
    /// exactly the same string. Changing any fingerprinted input lifts the block, and incomplete
    /// input yields an empty string that never matches.
    /// </summary>
    private bool IsSameCreateFailBlocked =>
        !string.IsNullOrEmpty(_blockedCreateFingerprint)
        && string.Equals(_blockedCreateFingerprint, BuildCurrentCreateFingerprint(), StringComparison.Ordinal);

    private string BuildCurrentCreateFingerprint()
    {
        // Returns empty when the tariff code, the weight or any of the three dimensions cannot be
        // read, so an incomplete form has no fingerprint.
        if (string.IsNullOrWhiteSpace(SelectedEk5TariffCode)
            || ParsedEstimatedWeightKg is null
            || !CreateOrderWizard.TryParsePackageDimensionsCm(
                EstimatedLengthCm, EstimatedWidthCm, EstimatedHeightCm,
                out var l, out var w, out var h))
            return string.Empty;

        // A door address counts as needed when either the selected quote is to-door or the tariff
        // choice is a to-door option.
        var needsDoorAddress = (FindSelectedTariffQuote()?.IsToDoor ?? false)
                                   || SelectedTariff == CreateOrderTariffChoice.ExpressToDoor
                                   || SelectedTariff == CreateOrderTariffChoice.EconomyToDoor;
        var selectedExtras = BuildSelectedExtraServicePayload().ToList();
        // Services implied by class 9 goods and by a tariff's mandatory box are added only when
        // absent, compared ignoring case. This gives the same fingerprint whether or not the user
        // ticked them by hand.
        if (DangerousGoodsChoice == CreateOrderDangerousGoodsChoice.AllowedClass9
            && selectedExtras.All(e => !string.Equals(e.Alias, "dangerCargo", StringComparison.OrdinalIgnoreCase)))
            selectedExtras.Add(new OrderAdditionalServiceSelection { Alias = "dangerCargo" });
        if (TariffMandatoryBox is not null
            && selectedExtras.All(e => !string.Equals(e.Alias, TariffMandatoryBox.Code, StringComparison.OrdinalIgnoreCase)))
            selectedExtras.Add(new OrderAdditionalServiceSelection { Alias = TariffMandatoryBox.Code });

        return BuildCreateFingerprint(
            tariffCode: SelectedEk5TariffCode!,
            weightKg: ParsedEstimatedWeightKg!.Value,
            lengthCm: l,
            widthCm: w,
            heightCm: h,
            declaredCost: ResolveDeclaredCostForRequest(true),
            toDoor: needsDoorAddress,
            pickupOfficeUuid: FinalizePickupOfficeUuid,
            doorAddress: FinalizeDoorAddress,
            senderContragentId: PartySenderContragentId,
            receiverContragentId: PartyReceiverContragentId,
            extras: selectedExtras);
    }
}
