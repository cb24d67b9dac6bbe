/*
 * Supplies the order wizard's derived display text and visibility flags, commands for package
 * presets, the receiver city and popular picks, and the draft save-and-restore cycle.
 * InitializeAsync loads a saved draft once, and ApplyDraftState copies it into the view model on
 * the dispatcher. The copy runs under _isRestoringDraft so that ScheduleDraftSave ignores the
 * restore's own property writes. ScheduleDraftSave debounces: each call cancels the previous token
 * and waits 400 ms before SaveDraftNowAsync stores a CaptureDraftState snapshot and refreshes the
 * shell badge. Popular cities and package descriptions are recorded through their services, then
 * reloaded into observable collections on the dispatcher, and their failures are swallowed.
 */
using QualaTec.App.Services;
using QualaTec.Core.Auth;
using QualaTec.Core.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// Takes the first non-null hint in priority order: a tariff block, then a finalize block. Next
    /// comes the declared-cost floor warning, but only in the insurance-confirmation phase when the
    /// cost is below the floor. Otherwise a phase-based default applies, with the create-order
    /// label used only in the final summary phase.
    /// </summary>
    public string GoNextToolTip => TariffNextBlockedHint
        ?? FinalizeCreateBlockedHint
        ?? (Phase == CreateOrderPhase.ConfirmMeasuresInsurance && IsDeclaredCostBelowFloor()
            ? DeclaredCostFloorHint
            : Phase == CreateOrderPhase.FinalizeSummary ? "Создать заказ в ЭК5" : "Перейти к следующему шагу");

    /// <summary>
    /// The setter is a plain private auto-property that raises no change notification by itself, so
    /// ApplyDraftState calls NotifyOnlyPosylochkaCoachingChanged right after assigning it.
    /// CaptureDraftState saves it as OnlyPosylochkaOffer.
    /// </summary>
    public bool IsOnlyPosylochkaTariffOffer { get; private set; }

    /// <summary>
    /// Empty by default, and ShowAirSpeedAdvantage becomes true only once this holds non-whitespace
    /// text. The two manager offer strings below pair with their Show flags in the same way.
    /// </summary>
    public string AirSpeedAdvantageBanner { get; private set; } = string.Empty;

    public string ManagerOfferScriptText { get; private set; } = string.Empty;

    public string ManagerOfferPriceRangeText { get; private set; } = string.Empty;

    /// <summary>Три строки под заголовком «Выбранное отправление» — короткое резюме решения.</summary>
    public string TariffShipmentSummaryLine
    {
        get
        {
            // The normalized description decides between the placeholder and the shown text, so a
            // description that normalizes to empty reads as not specified.
            var pkg = CreateOrderWizard.NormalizePackageDescription(PackageDescription);
            var line1 = string.IsNullOrEmpty(pkg)
                ? "Вложение: не указано"
                : "Вложение: " + pkg;
            // A whitespace-only weight counts as missing, and a present weight is trimmed before
            // the unit is appended.
            var line2 = string.IsNullOrWhiteSpace(EstimatedWeightKg)
                ? "Вес: не указан"
                : "Вес: " + EstimatedWeightKg.Trim() + " кг";
            // Trim is called without null checks, so these three fields are expected to be
            // non-null. ApplyDraftState restores each of them with a string.Empty fallback.
            var l = EstimatedLengthCm.Trim();
            var w = EstimatedWidthCm.Trim();
            var h = EstimatedHeightCm.Trim();
            // If any one dimension is filled, the missing ones show as a dash. For example, length
            // 30 and height 10 with no width give "30×—×10 см (Д×Ш×В)". Only when all three are
            // empty does the line say they are not specified.
            var sizePart = l.Length != 0 || w.Length != 0 || h.Length != 0
                ? $"{(l.Length > 0 ? l : "—")}×{(w.Length > 0 ? w : "—")}×{(h.Length > 0 ? h : "—")} см (Д×Ш×В)"
                : "не указаны";
            var line3 = "Габариты: " + sizePart;
            // The three parts are joined with a bare newline into the three-line summary.
            return line1 + "\n" + line2 + "\n" + line3;
        }
    }

    public bool ShowAirSpeedAdvantage => !string.IsNullOrWhiteSpace(AirSpeedAdvantageBanner);

    public bool ShowManagerOfferScript => !string.IsNullOrWhiteSpace(ManagerOfferScriptText);

    public bool ShowManagerOfferPriceRange => !string.IsNullOrWhiteSpace(ManagerOfferPriceRangeText);

    public string ScenarioOrderHint =>
        "Клиент здесь, у стойки, и хочет отправить посылку сейчас.";

    public string ScenarioConsultationHint =>
        "Звонок или «сколько будет стоить?». Постарайтесь всё равно оформить отправку; если нельзя — запишите имя и телефон.";

    public string ScenarioPhoneHint =>
        "Клиент спросит «а зачем вам мой номер?» — скажите спокойно: «Чтобы перезвонить, если что-то уточнится, и чтобы расчёт не потерялся». "
        + "Звонит сам — номер уже на экране трубки. Не даёт — ничего страшного, можно без номера.";

    public string ConsultationNudgeBanner =>
        "Даже если пока только считают цену — цель всё равно оформить отправку. Не отпускайте без имени и телефона.";

    public string ClientContactHint
    {
        get
        {
            // The text follows ShowFinalizeSenderContactEdit, so it switches as soon as the phone
            // step supplies either the sender's name or a usable phone.
            if (!ShowFinalizeSenderContactEdit)
                return "Отправитель уже указан на шаге телефона — отдельный контакт не нужен.";
            return "Контакт отправителя у стойки: для перезвона, если передумает, или если отправку сейчас не оформили.";
        }
    }

    /// <summary>Контакт нужен только если шаг телефона не заполнил данные отправителя.</summary>
    public bool ShowFinalizeSenderContactEdit =>
        string.IsNullOrWhiteSpace(PartySenderFullName)
        && !CreateOrderWizard.HasUsablePhone(PartySenderPhone);

    /// <summary>
    /// This is the exact complement of the edit flag, so exactly one of the two sender contact
    /// views is visible at any time.
    /// </summary>
    public bool ShowFinalizeSenderContactReadonly => !ShowFinalizeSenderContactEdit;

    /// <summary>
    /// The party sender's name and phone are passed to the resolvers ahead of the client contact
    /// values, and the choice between them is made inside CreateOrderWizard.
    /// </summary>
    public string FinalizeSenderContactSummary =>
        FormatPersonLine(
            CreateOrderWizard.ResolveSenderContactName(PartySenderFullName, ClientContactName),
            CreateOrderWizard.ResolveSenderContactPhone(PartySenderPhone, ClientPhone));

    public string ReceiverDeliveryPointStubHint =>
        "Если «до двери» — адрес получателя; если до пункта — начните вводить адрес или название, выберите из подсказок.";

    /// <summary>«Причина отказа» имеет смысл, только если страховка не нужна и клиент о ней не просил.</summary>
    public bool ShowInsuranceDeclineReason
    {
        get
        {
            // If insurance is being offered, the reason is hidden outright. Otherwise the reason
            // shows when there is no insurance quote at all, because the negated property pattern
            // also matches null, or when the quote is not marked Required.
            if (OfferInsurance) return false;
            var ins = TariffInsuranceQuote;
            return ins is not { Required: true };
        }
    }

    /// <summary>
    /// The create form and the found card are mutually exclusive, and both stay hidden until a
    /// sender search has finished.
    /// </summary>
    public bool ShowSenderCreateForm => PartySenderSearchDone && !PartySenderResolvedFromSearch;

    public bool ShowSenderFoundCard => PartySenderSearchDone && PartySenderResolvedFromSearch;

    public string PartySenderSearchHint
    {
        get
        {
            // Checks run in priority order: a running search, then no search yet, then a resolved
            // sender, then whether any suggestions exist to choose from.
            if (IsSearchingContragent)
                return "Ищем в базе СДЭК…";
            if (!PartySenderSearchDone)
                return "Введите телефон (не меньше 10 цифр) и нажмите «Найти».";
            if (PartySenderResolvedFromSearch)
                return "Отправитель выбран — можно дальше.";
            return SenderContragentSuggestions.Count > 0
                ? "Выберите отправителя из списка — без выбора заказ не создастся."
                : "Не найден в базе — создание нового клиента пока только в ЭК5. Можно «Завершить без отправки».";
        }
    }

    /// <summary>
    /// Uses the same search-done and resolved pairing as the sender flags, applied to the receiver.
    /// </summary>
    public bool ShowReceiverCreateForm => PartyReceiverSearchDone && !PartyReceiverResolvedFromSearch;

    public bool ShowReceiverFoundCard => PartyReceiverSearchDone && PartyReceiverResolvedFromSearch;

    public string PartyReceiverSearchHint
    {
        get
        {
            // Unlike the sender hint, a running create operation is reported first, ahead of a
            // running search.
            if (IsCreatingContragent)
                return "Создаём получателя в базе СДЭК…";
            if (IsSearchingContragent)
                return "Ищем в базе СДЭК…";
            if (!PartyReceiverSearchDone)
                return "Введите телефон (не меньше 10 цифр) и нажмите «Найти».";
            if (PartyReceiverResolvedFromSearch)
                return "Получатель выбран — можно дальше.";
            return ReceiverContragentSuggestions.Count > 0
                ? "Выберите получателя из списка — без выбора заказ может не создаться."
                : "Не найден — введите ФИО (фамилия и имя) и нажмите «Создать клиента». Паспорт не нужен.";
        }
    }

    public bool FinalizeNeedsDoorAddress
    {
        get
        {
            // A loaded quote for the selected tariff decides door delivery. Only when no such
            // quote is found does the coarser tariff choice decide.
            var quote = FindSelectedTariffQuote();
            if (quote is not null)
                return quote.IsToDoor;
            return CreateOrderWizard.IsDoorDelivery(SelectedTariff);
        }
    }

    /// <summary>Последний шаг: доставка до пункта СДЭК.</summary>
    public bool FinalizeNeedsPickupOffice => HasSelectedEk5Tariff && !FinalizeNeedsDoorAddress;

    /// <summary>
    /// Rebuilt from current state on every read, and nothing is cached.
    /// </summary>
    public string FinalizeSummaryText => CreateOrderWizard.BuildFinalizeSummary(
        SelectedTariff,
        ApproximatePrice,
        FinalPrice,
        OfferInsurance,
        OfferSms,
        OfferSignaturePhoto,
        OfferInventory,
        DangerousGoodsChoice,
        UnpackagedFood,
        PackageDescription);

    /// <summary>
    /// Titles and hints are looked up per tariff choice in CreateOrderWizard each time a binding
    /// reads them.
    /// </summary>
    public string ExpressTariffTitle => CreateOrderWizard.GetTariffTitle(CreateOrderTariffChoice.ExpressToDoor);

    public string EconomyTariffTitle => CreateOrderWizard.GetTariffTitle(CreateOrderTariffChoice.EconomyToDoor);

    public string PickupTariffTitle => CreateOrderWizard.GetTariffTitle(CreateOrderTariffChoice.ToPickupPoint);

    public string PosylochkaTariffTitle => CreateOrderWizard.GetTariffTitle(CreateOrderTariffChoice.Posylochka);

    public string ExpressTariffHint => CreateOrderWizard.GetTariffHint(CreateOrderTariffChoice.ExpressToDoor);

    public string EconomyTariffHint => CreateOrderWizard.GetTariffHint(CreateOrderTariffChoice.EconomyToDoor);

    public string PickupTariffHint => CreateOrderWizard.GetTariffHint(CreateOrderTariffChoice.ToPickupPoint);

    public string PosylochkaTariffHint => CreateOrderWizard.GetTariffHint(CreateOrderTariffChoice.Posylochka);
    /// <summary>
    /// Copies the preset's dimensions over whatever was typed, but fills the weight only when it is
    /// blank, so a weight the user entered survives a preset change. In the tariff-offer phase,
    /// with tariffs already loaded, the list is re-filtered and any selection that is now blocked
    /// is cleared.
    /// </summary>
    [RelayCommand]
    private void ApplyPackageSizePreset(CreateOrderPackageSizePreset? preset)
    {
        if (preset is null)
            return;

        EstimatedLengthCm = preset.LengthCm.ToString();
        EstimatedWidthCm = preset.WidthCm.ToString();
        EstimatedHeightCm = preset.HeightCm.ToString();
        SelectedPackagePresetCode = preset.Code;

        if (string.IsNullOrWhiteSpace(EstimatedWeightKg))
            EstimatedWeightKg = FormatSuggestedWeight(preset.SuggestedWeightKg);

        // Both steps run after the dimensions, weight and preset code are updated, so they see the
        // new values. They are skipped entirely when no tariffs have been loaded yet.
        if (Phase == CreateOrderPhase.TariffOffer && _allLoadedTariffs.Count > 0)
        {
            ApplyTariffFilter();
            ClearBlockedEk5TariffSelection();
        }
    }

    /// <summary>
    /// Clears every part of the chosen tariff when the selected code matches a loaded quote that
    /// IsQuoteBlocked rejects: code, mode, name, service id, choice, price, cost and insurance
    /// quote state. A code with no matching loaded quote is left untouched. Matching is ordinal, so
    /// differences in case count as different codes.
    /// </summary>
    private void ClearBlockedEk5TariffSelection()
    {
        if (string.IsNullOrWhiteSpace(SelectedEk5TariffCode))
            return;

        var selected = _allLoadedTariffs.FirstOrDefault(q =>
            string.Equals(q.Code, SelectedEk5TariffCode, StringComparison.Ordinal));
        if (selected is not null && IsQuoteBlocked(selected))
        {
            SelectedEk5TariffCode = null;
            SelectedEk5TariffModeCode = null;
            SelectedEk5TariffName = string.Empty;
            SelectedEk5GeneralServiceId = null;
            SelectedTariff = CreateOrderTariffChoice.None;
            ApproximatePrice = string.Empty;
            SelectedDeliveryCost = 0m;
            ClearInsuranceQuoteState();
        }
    }

    /// <summary>
    /// Whole kilograms print without a fraction, and other values print with at most two decimal
    /// places, always with a dot under the invariant culture. For example, 2 gives "2" and 1.5
    /// gives "1.5".
    /// </summary>
    private static string FormatSuggestedWeight(decimal kg) =>
        kg.ToString(kg == decimal.Truncate(kg) ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Stores the chosen city and resets everything that depends on it. The uuid, code and name are
    /// set before the query text, and the suggestion list is closed afterwards.
    /// </summary>
    [RelayCommand]
    private void SelectReceiverCity(LocalityCitySuggestion? city)
    {
        if (city is null)
            return;

        // Cancels any city search still in flight before the selection is stored.
        _citySearchCts?.Cancel();
        ReceiverCityUuid = city.Uuid;
        ReceiverCityEk4Code = city.Ek4Code;
        ReceiverCityName = city.Name;
        // The flag is held only for this one query assignment and is reset in finally, so it
        // cannot stay set if a property-change handler throws.
        _suppressCityQuerySearch = true;
        try
        {
            ReceiverCityQuery = city.Name;
        }
        finally
        {
            _suppressCityQuerySearch = false;
        }

        // A new city invalidates the chosen pickup office, so both the selection and its query are
        // cleared.
        ClearPickupOfficeSelection(clearQuery: true);
        CitySuggestions.Clear();
        ShowCitySuggestionList = false;
        IsCitySearching = false;
        // Re-evaluates whether Next can run, now that the city has changed.
        GoNextCommand.NotifyCanExecuteChanged();
        // Fire-and-forget: recording usage and reloading the popular list run in the background
        // and swallow their own errors.
        _ = RecordPopularCityAsync(city);

        // When the suggestion carries no Ek4 code, EnsureReceiverCityEk4CodeAsync is started
        // without being awaited.
        if (string.IsNullOrWhiteSpace(ReceiverCityEk4Code))
            _ = EnsureReceiverCityEk4CodeAsync();
    }

    /// <summary>
    /// Popular-city buttons go through the same path, so they also record usage.
    /// </summary>
    [RelayCommand]
    private void SelectPopularCity(LocalityCitySuggestion? city) => SelectReceiverCity(city);

    /// <summary>
    /// Does nothing when there is no alert text to show, so the dialog never opens with an empty
    /// body.
    /// </summary>
    [RelayCommand]
    private void OpenTariffOfferAlerts()
    {
        var body = TariffOfferAlertsDialogBody;
        if (string.IsNullOrWhiteSpace(body))
            return;

        TorrirelDialog.ShowInfo(
            System.Windows.Application.Current.MainWindow,
            "Ограничения по тарифам",
            body,
            "ОК");
    }

    /// <summary>
    /// Follows the same steps as SelectReceiverCity but with empty values, and it records no usage
    /// and starts no code lookup.
    /// </summary>
    [RelayCommand]
    private void ClearReceiverCity()
    {
        _citySearchCts?.Cancel();
        ReceiverCityUuid = null;
        ReceiverCityEk4Code = null;
        ReceiverCityName = string.Empty;
        _suppressCityQuerySearch = true;
        try
        {
            ReceiverCityQuery = string.Empty;
        }
        finally
        {
            _suppressCityQuerySearch = false;
        }

        ClearPickupOfficeSelection(clearQuery: true);
        CitySuggestions.Clear();
        ShowCitySuggestionList = false;
        IsCitySearching = false;
        GoNextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs at most once per instance, because the flag is set before the first await and a second
    /// call made while loading returns at once. Setting the flag also lets ScheduleDraftSave work
    /// from this point on, which is why the restore itself has to be guarded. A missing draft, or
    /// one without progress, leaves the wizard as it is, and any failure is swallowed.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_draftInitialized)
            return;
        _draftInitialized = true;

        try
        {
            var draft = await _drafts.GetAsync();
            if (draft is null || !draft.HasProgress)
                return;

            // The draft is applied through the UI dispatcher because it writes many bound
            // properties. The status message is set only after that restore has completed.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ApplyDraftState(draft));
            StatusMessage = "Восстановлен незавершённый wizard";
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every property write happens under _isRestoringDraft, so save scheduling is skipped for all
    /// of them. Command states are refreshed once, after the flag is cleared.
    /// </summary>
    private void ApplyDraftState(CreateOrderWizardDraftState draft)
    {
        _isRestoringDraft = true;
        try
        {
            Scenario = draft.Scenario;
            SenderKind = draft.SenderKind;
            BusinessLeadPassed = draft.BusinessLeadPassed;
            LeadContactName = draft.LeadContactName ?? string.Empty;
            // Phones are passed through RussianPhoneInput.Format rather than copied raw, so a
            // restored phone gets the same display format as typed input.
            LeadPhone = RussianPhoneInput.Format(draft.LeadPhone);
            LeadOrganization = draft.LeadOrganization ?? string.Empty;
            ClientContactName = draft.ClientContactName ?? string.Empty;
            ClientPhone = RussianPhoneInput.Format(draft.ClientPhone);
            ConsultationCloseReason = draft.ConsultationCloseReason ?? string.Empty;
            ForbiddenCargoChecked = draft.ForbiddenCargoChecked;
            PackageDescription = draft.PackageDescription ?? string.Empty;
            RefuseReason = draft.RefuseReason ?? string.Empty;
            DangerousGoodsChoice = draft.DangerousGoodsChoice;
            UnpackagedFood = draft.UnpackagedFood;
            SelectedTariff = draft.SelectedTariff;
            SelectedEk5TariffCode = draft.SelectedEk5TariffCode;
            SelectedEk5TariffName = draft.SelectedEk5TariffName ?? string.Empty;
            SelectedEk5TariffModeCode = draft.SelectedEk5TariffModeCode;
            SelectedEk5GeneralServiceId = draft.SelectedEk5GeneralServiceId;
            SelectedDeliveryCost = draft.SelectedDeliveryCost;
            TariffListFilter = draft.TariffListFilter;
            OfferedDoorFirst = draft.OfferedDoorFirst;
            NamedTariffOptionsWithPrice = draft.NamedTariffOptionsWithPrice;
            EmphasizedSpeedAndMode = draft.EmphasizedSpeedAndMode;
            IsOnlyPosylochkaTariffOffer = draft.OnlyPosylochkaOffer;
            NotifyOnlyPosylochkaCoachingChanged();
            VisualEstimateDone = draft.VisualEstimateDone;
            EstimatedWeightKg = draft.EstimatedWeightKg ?? string.Empty;
            EstimatedLengthCm = draft.EstimatedLengthCm ?? string.Empty;
            EstimatedWidthCm = draft.EstimatedWidthCm ?? string.Empty;
            EstimatedHeightCm = draft.EstimatedHeightCm ?? string.Empty;
            SelectedPackagePresetCode = draft.SelectedPackagePresetCode;
            ApproximatePrice = draft.ApproximatePrice ?? string.Empty;
            BrandedPackagingOffered = draft.BrandedPackagingOffered;
            ExactMeasuresEntered = draft.ExactMeasuresEntered;
            // An empty saved final price falls back to the approximate price restored just above,
            // so these two assignments must stay in this order.
            FinalPrice = string.IsNullOrWhiteSpace(draft.FinalPrice) ? ApproximatePrice : draft.FinalPrice;
            OfferInsurance = draft.OfferInsurance;
            InsuranceDeclineReason = draft.InsuranceDeclineReason ?? string.Empty;
            // The declared cost and the packaging extras are not written to their live properties
            // here. They are held as pending values, and _pendingDraftNeedsExtrasRecalc records
            // that they still have to be applied.
            _pendingDraftDeclaredCost = string.IsNullOrWhiteSpace(draft.DeclaredCostText) ? null : draft.DeclaredCostText.Trim();
            // Extras with a blank alias are dropped and the remaining aliases are trimmed. A
            // missing or empty saved list becomes null, while a list whose aliases are all blank
            // becomes an empty list.
            _pendingDraftExtras = draft.SelectedPackagingExtras is { Count: > 0 } extras
                ? extras.Where(e => !string.IsNullOrWhiteSpace(e.Alias)).Select(e => new CreateOrderDraftExtraSelection
                {
                    Alias = e.Alias.Trim(),
                    ParameterValue = e.ParameterValue,
                }).ToList()
                : null;
            // For example, two saved extras that both have blank aliases leave an empty pending
            // list, so the flag is true only if a declared cost text was also saved.
            _pendingDraftNeedsExtrasRecalc = _pendingDraftExtras is { Count: > 0 }
                                             || !string.IsNullOrWhiteSpace(_pendingDraftDeclaredCost);
            OfferSms = draft.OfferSms;
            OfferSignaturePhoto = draft.OfferSignaturePhoto;
            OfferInventory = draft.OfferInventory;
            // The whole party block runs under _suppressPartyPhoneReset, which is reset in finally
            // even if a setter throws.
            _suppressPartyPhoneReset = true;
            try
            {
                PartySenderPhone = RussianPhoneInput.Format(draft.PartySenderPhone);
                PartySenderFullName = draft.PartySenderFullName ?? string.Empty;
                PartySenderPassportSeries = draft.PartySenderPassportSeries ?? string.Empty;
                PartySenderPassportNumber = draft.PartySenderPassportNumber ?? string.Empty;
                PartySenderContragentId = draft.PartySenderContragentId;
                PartySenderResolvedFromSearch = draft.PartySenderResolvedFromSearch;
                PartySenderSearchDone = draft.PartySenderSearchDone;
                // The cached digits come from the formatted phone just assigned, not from the raw
                // draft value.
                _partySenderPhoneDigits = RussianPhoneInput.ExtractNationalDigits(PartySenderPhone);
                PartyReceiverPhone = RussianPhoneInput.Format(draft.PartyReceiverPhone);
                PartyReceiverFullName = draft.PartyReceiverFullName ?? string.Empty;
                PartyReceiverContragentId = draft.PartyReceiverContragentId;
                PartyReceiverResolvedFromSearch = draft.PartyReceiverResolvedFromSearch;
                PartyReceiverSearchDone = draft.PartyReceiverSearchDone;
                _partyReceiverPhoneDigits = RussianPhoneInput.ExtractNationalDigits(PartyReceiverPhone);
            }
            finally
            {
                _suppressPartyPhoneReset = false;
            }
            FinalizeDoorAddress = draft.FinalizeDoorAddress ?? string.Empty;
            FinalizePickupOfficeCode = draft.FinalizePickupOfficeCode ?? string.Empty;
            FinalizePickupOfficeName = draft.FinalizePickupOfficeName ?? string.Empty;
            FinalizePickupOfficeQuery = draft.FinalizePickupOfficeQuery ?? string.Empty;
            FinalizePickupOfficeUuid = draft.FinalizePickupOfficeUuid;
            BusinessCardOffered = draft.BusinessCardOffered;
            ReceiverCityUuid = draft.ReceiverCityUuid;
            ReceiverCityEk4Code = draft.ReceiverCityEk4Code;
            ReceiverCityName = draft.ReceiverCityName ?? string.Empty;
            // An empty saved query falls back to the restored city name, so the search box still
            // shows the city.
            ReceiverCityQuery = string.IsNullOrWhiteSpace(draft.ReceiverCityQuery)
                ? ReceiverCityName
                : draft.ReceiverCityQuery;
            // Phase is assigned last, after every other field has been restored.
            Phase = draft.Phase;
        }
        finally
        {
            _isRestoringDraft = false;
        }

        // These refreshes happen outside the guarded block and only once, after all fields are in
        // place.
        GoNextCommand.NotifyCanExecuteChanged();
        GoBackCommand.NotifyCanExecuteChanged();
        FinishConsultationCommand.NotifyCanExecuteChanged();
    }

    private CreateOrderWizardDraftState CaptureDraftState()
    {
        // The client contact name is saved only when the party sender has no full name, and the
        // client phone only when the sender has no usable phone, so a contact the sender already
        // covers is not stored twice. Pending extras are copied with ToList. Otherwise the extras
        // come from PackagingExtraServices rows whose ToSelectionOrNull is non-null.
        return new CreateOrderWizardDraftState
        {
            Phase = Phase,
            Scenario = Scenario,
            SenderKind = SenderKind,
            BusinessLeadPassed = BusinessLeadPassed,
            LeadContactName = LeadContactName,
            LeadPhone = LeadPhone,
            LeadOrganization = LeadOrganization,
            ClientContactName = string.IsNullOrWhiteSpace(PartySenderFullName) ? ClientContactName : string.Empty,
            ClientPhone = CreateOrderWizard.HasUsablePhone(PartySenderPhone) ? string.Empty : ClientPhone,
            ConsultationCloseReason = ConsultationCloseReason,
            ForbiddenCargoChecked = ForbiddenCargoChecked,
            PackageDescription = PackageDescription,
            RefuseReason = RefuseReason,
            DangerousGoodsChoice = DangerousGoodsChoice,
            UnpackagedFood = UnpackagedFood,
            SelectedTariff = SelectedTariff,
            SelectedEk5TariffCode = SelectedEk5TariffCode,
            SelectedEk5TariffName = SelectedEk5TariffName,
            SelectedEk5TariffModeCode = SelectedEk5TariffModeCode,
            SelectedEk5GeneralServiceId = SelectedEk5GeneralServiceId,
            SelectedDeliveryCost = SelectedDeliveryCost,
            TariffListFilter = TariffListFilter,
            OfferedDoorFirst = OfferedDoorFirst,
            NamedTariffOptionsWithPrice = NamedTariffOptionsWithPrice,
            EmphasizedSpeedAndMode = EmphasizedSpeedAndMode,
            OnlyPosylochkaOffer = IsOnlyPosylochkaTariffOffer,
            VisualEstimateDone = VisualEstimateDone,
            ReceiverCityUuid = ReceiverCityUuid,
            ReceiverCityEk4Code = ReceiverCityEk4Code,
            ReceiverCityName = ReceiverCityName,
            ReceiverCityQuery = ReceiverCityQuery,
            EstimatedWeightKg = EstimatedWeightKg,
            EstimatedLengthCm = EstimatedLengthCm,
            EstimatedWidthCm = EstimatedWidthCm,
            EstimatedHeightCm = EstimatedHeightCm,
            SelectedPackagePresetCode = SelectedPackagePresetCode,
            ApproximatePrice = ApproximatePrice,
            BrandedPackagingOffered = BrandedPackagingOffered,
            ExactMeasuresEntered = ExactMeasuresEntered,
            FinalPrice = FinalPrice,
            OfferInsurance = OfferInsurance,
            InsuranceDeclineReason = InsuranceDeclineReason,
            // Draft values not yet re-applied from a tariff quote are saved as they were restored.
            DeclaredCostText = _pendingDraftDeclaredCost ?? DeclaredCostText,
            SelectedPackagingExtras = _pendingDraftExtras?.ToList() ?? PackagingExtraServices
                .Select(r => r.ToSelectionOrNull())
                .Where(s => s is not null)
                .Select(s => new CreateOrderDraftExtraSelection
                {
                    Alias = s!.Alias,
                    ParameterValue = s.ParameterValue,
                })
                .ToList(),
            OfferSms = OfferSms,
            OfferSignaturePhoto = OfferSignaturePhoto,
            OfferInventory = OfferInventory,
            PartySenderPhone = PartySenderPhone,
            PartySenderFullName = PartySenderFullName,
            PartySenderPassportSeries = PartySenderPassportSeries,
            PartySenderPassportNumber = PartySenderPassportNumber,
            PartySenderContragentId = PartySenderContragentId,
            PartySenderResolvedFromSearch = PartySenderResolvedFromSearch,
            PartySenderSearchDone = PartySenderSearchDone,
            PartyReceiverPhone = PartyReceiverPhone,
            PartyReceiverFullName = PartyReceiverFullName,
            PartyReceiverContragentId = PartyReceiverContragentId,
            PartyReceiverResolvedFromSearch = PartyReceiverResolvedFromSearch,
            PartyReceiverSearchDone = PartyReceiverSearchDone,
            FinalizeDoorAddress = FinalizeDoorAddress,
            FinalizePickupOfficeCode = FinalizePickupOfficeCode,
            FinalizePickupOfficeName = FinalizePickupOfficeName,
            FinalizePickupOfficeQuery = FinalizePickupOfficeQuery,
            FinalizePickupOfficeUuid = FinalizePickupOfficeUuid,
            BusinessCardOffered = BusinessCardOffered
        };
    }

    /// <summary>
    /// Does nothing during a restore or before InitializeAsync has started. Otherwise each call
    /// cancels the previous pending save and starts a new one, so a burst of edits produces a
    /// single save 400 ms after the last call.
    /// </summary>
    private void ScheduleDraftSave()
    {
        if (_isRestoringDraft || !_draftInitialized)
            return;

        _draftSaveCts?.Cancel();
        _draftSaveCts = new CancellationTokenSource();
        var ct = _draftSaveCts.Token;
        _ = SaveDraftDebouncedAsync(ct);
    }

    /// <summary>
    /// A cancellation during the delay ends quietly, so only a call that survives its full delay
    /// reaches SaveDraftNowAsync.
    /// </summary>
    private async Task SaveDraftDebouncedAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(400, ct);
            await SaveDraftNowAsync(ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Skips the save while a restore is in progress. The badge is refreshed only after a save
    /// completes, and any exception, including a cancellation thrown by SaveAsync, is swallowed
    /// here.
    /// </summary>
    private async Task SaveDraftNowAsync(CancellationToken ct = default)
    {
        if (_isRestoringDraft)
            return;

        try
        {
            await _drafts.SaveAsync(CaptureDraftState(), ct);
            await _shell.RefreshCreateOrderDraftBadgeAsync();
        }
        catch
        {
            // Draft save must never block the cashier wizard.
        }
    }

    /// <summary>
    /// Cancels the pending debounced save first, so a save still waiting in its delay is dropped
    /// rather than writing the draft back after the clear.
    /// </summary>
    private async Task ClearDraftAsync()
    {
        _draftSaveCts?.Cancel();
        try
        {
            await _drafts.ClearAsync();
            await _shell.RefreshCreateOrderDraftBadgeAsync();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Fetches the top eight cities, then replaces the collection on the dispatcher and raises the
    /// ShowPopularCities change so bindings re-read it.
    /// </summary>
    private async Task LoadPopularCitiesAsync()
    {
        try
        {
            var cities = await _popularCities.GetTopAsync(8);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PopularCities.Clear();
                foreach (var c in cities)
                    PopularCities.Add(c);
                OnPropertyChanged(nameof(ShowPopularCities));
            });
        }
        catch
        {
            // not critical
        }
    }

    /// <summary>
    /// Usage is recorded before the reload, so the city just used can appear in the refreshed list.
    /// </summary>
    private async Task RecordPopularCityAsync(LocalityCitySuggestion city)
    {
        try
        {
            await _popularCities.RecordUsageAsync(city);
            await LoadPopularCitiesAsync();
        }
        catch
        {
            // not critical
        }
    }

    /// <summary>
    /// Works the same way as LoadPopularCitiesAsync but takes the top ten descriptions.
    /// </summary>
    private async Task LoadPopularPackageDescriptionsAsync()
    {
        try
        {
            var items = await _popularPackageDescriptions.GetTopAsync(10);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PopularPackageDescriptions.Clear();
                foreach (var item in items)
                    PopularPackageDescriptions.Add(item);
                OnPropertyChanged(nameof(ShowPopularPackageDescriptions));
            });
        }
        catch
        {
            // not critical
        }
    }

    /// <summary>
    /// Usage is recorded before the reload, as with cities, and a failure in either step is
    /// swallowed.
    /// </summary>
    private async Task RecordPopularPackageDescriptionAsync(string description)
    {
        try
        {
            await _popularPackageDescriptions.RecordUsageAsync(description);
            await LoadPopularPackageDescriptionsAsync();
        }
        catch
        {
            // not critical
        }
    }

    /// <summary>
    /// Null entries and entries with a blank description are ignored. The stored description is
    /// trimmed before it replaces the current one.
    /// </summary>
    [RelayCommand]
    private void SelectPopularPackageDescription(PopularPackageDescription? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.Description))
            return;

        PackageDescription = item.Description.Trim();
    }
}
