/*
 * Serves the pickup-point order wizard at its end and on its way back. It builds a copyable Ek5
 * handoff text from the captured draft. It saves a PDF checklist from a snapshot of the current
 * fields, then clears the draft and restarts the wizard. It steps back through the phases and puts
 * every field back to its empty or default value. It also re-raises property and command
 * notifications when measures, tariffs or filters change. All of these methods read and write the
 * shared bound properties of the view model, so the phase they are called in decides what they do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using QualaTec.App.Services;
using QualaTec.Core.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QualaTec.App.ViewModels;

/// <summary>
/// Мастер «Оформить заказ» для сотрудника ПВЗ.
/// Помогает квалифицировать клиента по правилам доставки, цена — ориентировочная.
/// </summary>
public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// Captures the draft first and uses its HasProgress flag to choose between a short hint dialog
    /// and the full copyable text.
    /// </summary>
    [RelayCommand]
    private void ShowEk5Handoff()
    {
        var draft = CaptureDraftState();
        // With almost nothing entered there is nothing worth copying, so only an info dialog is
        // shown and no text is built.
        if (!draft.HasProgress)
        {
            TorrirelDialog.ShowInfo(Application.Current.MainWindow, "Данные для ЭК5",
                "Пока почти ничего не заполнено. После ввода данных отправителя, города и посылки здесь появится текст для копирования в ЭК5.",
                "ОК");
            return;
        }

        // The handoff text combines the captured draft with the sender office label and sender
        // city name, which are passed separately.
        var text = CreateOrderEk5HandoffText.Build(draft, SenderOfficeLabel, SenderCityName);
        TorrirelDialog.ShowCopyableText(
            Application.Current.MainWindow,
            "Данные для ЭК5",
            "Если оформление сорвалось — скопируйте и вставьте в ЭК5. Не нужно заново спрашивать у отправителя уже названное.",
            text);
    }

    [RelayCommand]
    private void OpenChecklistsFolder()
    {
        // Any failure to open the folder is turned into a status message rather than thrown to the
        // UI.
        try
        {
            CreateOrderChecklistStore.OpenChecklistsFolder();
            // The directory path is reported only after the open call returned without throwing.
            StatusMessage = "Папка: " + CreateOrderChecklistStore.ChecklistsDirectory;
        }
        catch (Exception ex)
        {
            StatusMessage = "Не удалось открыть папку: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves the PDF before anything is cleared. If saving throws, the method returns early, and
    /// the draft and all fields stay as they were so the user can try again.
    /// </summary>
    private void CompleteAndSaveChecklist(CreateOrderWizardOutcome outcome)
    {
        try
        {
            var path = CreateOrderChecklistStore.SavePdf(CreateSnapshot(outcome));
            // On success the status shows the outcome title and only the file name of the saved
            // PDF, not its full path.
            StatusMessage = CreateOrderWizard.GetOutcomeTitle(outcome) + ". Чек-лист: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            StatusMessage = "Не удалось сохранить PDF: " + ex.Message;
            return;
        }

        // The returned task is discarded, so Restart runs right away without waiting for the draft
        // to be cleared.
        _ = ClearDraftAsync();
        Restart();
    }

    /// <summary>
    /// Copies the current field values into a checklist snapshot stamped with the current UTC time,
    /// mapping nullable codes and UUIDs to empty strings. ClientContactName is kept only when
    /// PartySenderFullName is blank. ClientPhone is kept only when PartySenderPhone is not usable
    /// by HasUsablePhone. For example, a filled sender full name leaves ClientContactName empty,
    /// and the sender's name is stored in PartySenderFullName instead.
    /// </summary>
    private CreateOrderChecklistSnapshot CreateSnapshot(CreateOrderWizardOutcome outcome) =>
        new()
        {
            CreatedAtUtc = DateTime.UtcNow,
            Outcome = outcome,
            Scenario = Scenario,
            SenderKind = SenderKind,
            BusinessLeadPassed = BusinessLeadPassed,
            LeadContactName = LeadContactName,
            LeadPhone = LeadPhone,
            LeadOrganization = LeadOrganization,
            ClientContactName = string.IsNullOrWhiteSpace(PartySenderFullName) ? ClientContactName : string.Empty,
            ClientPhone = CreateOrderWizard.HasUsablePhone(PartySenderPhone) ? string.Empty : ClientPhone,
            ConsultationCloseReason = ConsultationCloseReason,
            ForbiddenCargoConfirmed = ForbiddenCargoChecked,
            PackageDescription = PackageDescription,
            RefuseReason = RefuseReason,
            DangerousGoods = DangerousGoodsChoice,
            UnpackagedFood = UnpackagedFood,
            Tariff = SelectedTariff,
            Ek5TariffCode = SelectedEk5TariffCode ?? string.Empty,
            Ek5TariffName = SelectedEk5TariffName,
            OfferedDoorFirst = OfferedDoorFirst,
            NamedTariffOptionsWithPrice = NamedTariffOptionsWithPrice,
            EmphasizedSpeedAndMode = EmphasizedSpeedAndMode,
            OnlyPosylochkaOffer = IsOnlyPosylochkaTariffOffer,
            VisualEstimateDone = VisualEstimateDone,
            SenderOfficeCode = SenderOfficeCode ?? string.Empty,
            SenderCityName = SenderCityName ?? string.Empty,
            SenderCityUuid = SenderCityUuid ?? string.Empty,
            ReceiverCityName = ReceiverCityName,
            ReceiverCityUuid = ReceiverCityUuid ?? string.Empty,
            EstimatedWeightKg = EstimatedWeightKg,
            EstimatedLengthCm = EstimatedLengthCm,
            EstimatedWidthCm = EstimatedWidthCm,
            EstimatedHeightCm = EstimatedHeightCm,
            PackagePresetCode = SelectedPackagePresetCode ?? string.Empty,
            ApproximatePrice = ApproximatePrice,
            BrandedPackagingOffered = BrandedPackagingOffered,
            ExactMeasuresEntered = ExactMeasuresEntered,
            FinalPrice = FinalPrice,
            OfferInsurance = OfferInsurance,
            InsuranceDeclineReason = InsuranceDeclineReason,
            OfferSms = OfferSms,
            OfferSignaturePhoto = OfferSignaturePhoto,
            OfferInventory = OfferInventory,
            PartySenderFullName = PartySenderFullName,
            PartySenderPhone = PartySenderPhone,
            PartyReceiverFullName = PartyReceiverFullName,
            PartyReceiverPhone = PartyReceiverPhone,
            BusinessCardOffered = BusinessCardOffered
        };

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack()
    {
        // QualifySender is reached only from ChooseScenario and is not part of the linear order, so it is handled
        // before the linear lookup.
        if (Phase == CreateOrderPhase.QualifySender)
        {
            Phase = CreateOrderPhase.ChooseScenario;
            return;
        }

        // The lookup returns null when the current phase has no earlier linear phase. Phases that
        // have no earlier phase and are not SafetyRefuse are left unchanged.
        var prev = CreateOrderWizard.GetPreviousLinearPhase(Phase);
        if (prev is { } linear)
        {
            Phase = linear;
            return;
        }

        // SafetyRefuse is the first linear step; when the lookup finds no earlier step, going back
        // returns to QualifySender.
        if (Phase == CreateOrderPhase.SafetyRefuse)
            Phase = CreateOrderPhase.QualifySender;
    }

    /// <summary>
    /// Enabling the finish-consultation command follows the same flag that shows its button.
    /// </summary>
    private bool CanFinishConsultation() => ShowFinishConsultationButton;

    private bool CanGoBack()
    {
        // This range depends on the declared order of CreateOrderPhase: every phase from SafetyRefuse
        // through ConfirmMeasuresInsurance can go back, and phases after it cannot.
        return Phase is CreateOrderPhase.QualifySender or
            (>= CreateOrderPhase.SafetyRefuse and <= CreateOrderPhase.ConfirmMeasuresInsurance);
    }

    /// <summary>
    /// Returns every wizard field to its empty or default value, including the cached tariff list,
    /// the city and pickup-office suggestions, the party search results and any values still
    /// pending from a loaded draft.
    /// </summary>
    private void ResetState()
    {
        ClearCreateFailBlock();
        Scenario = CreateOrderScenarioKind.Unspecified;
        SenderKind = CreateOrderSenderKind.None;
        BusinessLeadPassed = false;
        LeadContactName = string.Empty;
        LeadPhone = string.Empty;
        LeadOrganization = string.Empty;
        ClientContactName = string.Empty;
        ClientPhone = string.Empty;
        ConsultationCloseReason = string.Empty;
        RefuseReason = string.Empty;
        ForbiddenCargoChecked = false;
        PackageDescription = string.Empty;
        DangerousGoodsChoice = CreateOrderDangerousGoodsChoice.Unspecified;
        UnpackagedFood = false;
        SelectedTariff = CreateOrderTariffChoice.None;
        SelectedEk5TariffCode = null;
        SelectedEk5TariffModeCode = null;
        SelectedEk5TariffName = string.Empty;
        // A new empty list replaces the loaded tariffs, so RefreshPosylochkaFilterIfNeeded later
        // sees a count of 0 and does not apply the filter.
        _allLoadedTariffs = new List<OrderTariffQuoteOption>();
        // AvailableTariffs is cleared in place rather than replaced, so anything holding a
        // reference to it sees the empty list.
        AvailableTariffs.Clear();
        TariffListFilter = CreateOrderTariffListFilter.All;
        OfferedDoorFirst = false;
        NamedTariffOptionsWithPrice = false;
        EmphasizedSpeedAndMode = false;
        // The coaching notification is raised only when the flag actually goes from true to false.
        if (IsOnlyPosylochkaTariffOffer)
        {
            IsOnlyPosylochkaTariffOffer = false;
            NotifyOnlyPosylochkaCoachingChanged();
        }
        VisualEstimateDone = false;
        ReceiverCityUuid = null;
        ReceiverCityEk4Code = null;
        ReceiverCityName = string.Empty;
        ReceiverCityQuery = string.Empty;
        CitySuggestions.Clear();
        ShowCitySuggestionList = false;
        EstimatedWeightKg = string.Empty;
        EstimatedLengthCm = string.Empty;
        EstimatedWidthCm = string.Empty;
        EstimatedHeightCm = string.Empty;
        SelectedPackagePresetCode = null;
        ApproximatePrice = string.Empty;
        SelectedDeliveryCost = 0m;
        ClearInsuranceQuoteState();
        BrandedPackagingOffered = false;
        ExactMeasuresEntered = false;
        FinalPrice = string.Empty;
        OfferInsurance = false;
        OfferSms = false;
        OfferSignaturePhoto = false;
        OfferInventory = false;
        InsuranceDeclineReason = string.Empty;
        DeclaredCostText = string.Empty;
        // Clearing these keeps declared-cost and extras values held from a restored draft from
        // being applied to the next order.
        _pendingDraftDeclaredCost = null;
        _pendingDraftExtras = null;
        _pendingDraftNeedsExtrasRecalc = false;
        PartySenderPhone = string.Empty;
        PartySenderFullName = string.Empty;
        PartySenderPassportSeries = string.Empty;
        PartySenderPassportNumber = string.Empty;
        PartySenderContragentId = null;
        PartySenderResolvedFromSearch = false;
        PartySenderSearchDone = false;
        // The private phone-digit cache is cleared together with the visible phone text so the two
        // cannot disagree.
        _partySenderPhoneDigits = string.Empty;
        PartyReceiverPhone = string.Empty;
        PartyReceiverFullName = string.Empty;
        PartyReceiverContragentId = null;
        PartyReceiverResolvedFromSearch = false;
        PartyReceiverSearchDone = false;
        _partyReceiverPhoneDigits = string.Empty;
        FinalizeDoorAddress = string.Empty;
        FinalizePickupOfficeCode = string.Empty;
        FinalizePickupOfficeName = string.Empty;
        FinalizePickupOfficeQuery = string.Empty;
        FinalizePickupOfficeUuid = null;
        PickupOfficeSuggestions.Clear();
        BusinessCardOffered = false;
    }

    /// <summary>
    /// Keeps the chosen city, measures and price, but clears ExactMeasuresEntered so the measures
    /// have to be confirmed again after a different tariff is picked.
    /// </summary>
    [RelayCommand]
    private void GoBackToTariffOffer()
    {
        ExactMeasuresEntered = false;
        Phase = CreateOrderPhase.TariffOffer;
        StatusMessage = "Выберите другой способ доставки — текущие вес/размер не подходят для «Посылочки»";
    }

    /// <summary>
    /// Besides the measure confirmation, also drops the selected tariff, approximate price,
    /// delivery cost and insurance quote, since they were chosen for the old weight and size.
    /// </summary>
    [RelayCommand]
    private void GoBackToMeasureEstimate()
    {
        ExactMeasuresEntered = false;
        SelectedTariff = CreateOrderTariffChoice.None;
        SelectedEk5TariffCode = null;
        SelectedEk5TariffModeCode = null;
        SelectedEk5TariffName = string.Empty;
        ApproximatePrice = string.Empty;
        SelectedDeliveryCost = 0m;
        ClearInsuranceQuoteState();
        Phase = CreateOrderPhase.MeasureEstimate;
        StatusMessage = "Измените вес и размер, затем снова: город → способ доставки → упаковка";
    }

    /// <summary>
    /// Does nothing outside ConfirmMeasuresInsurance. In that phase it re-checks the confirmation
    /// flag and refreshes the limit banners, the summary and the GoNext command state.
    /// </summary>
    private void NotifyPackagingMeasureChanged()
    {
        if (Phase != CreateOrderPhase.ConfirmMeasuresInsurance)
            return;

        // A confirmation is withdrawn when the selected tariff is not Posylochka or the packaging
        // now exceeds the Posylochka limits.
        if (ExactMeasuresEntered && (!IsPosylochkaSelected || PackagingExceedsPosylochkaLimits))
            ExactMeasuresEntered = false;

        OnPropertyChanged(nameof(PackagingExceedsPosylochkaLimits));
        OnPropertyChanged(nameof(PackagingPosylochkaOverflowBanner));
        OnPropertyChanged(nameof(ShowPackagingPosylochkaOverflow));
        OnPropertyChanged(nameof(CanConfirmPackagingMeasures));
        OnPropertyChanged(nameof(PackagingMeasuresSummary));
        GoNextCommand.NotifyCanExecuteChanged();

        // The packaging cart is recalculated only for tariffs other than Posylochka.
        if (!IsPosylochkaSelected)
            SchedulePackagingCartRecalc();
    }

    /// <summary>
    /// Resets SelectedTariff to None when it is no longer available for the current dangerous-goods
    /// choice, unpackaged-food flag and parsed weight. A selection that is already None is never
    /// checked.
    /// </summary>
    private void ClearUnavailableTariffSelection()
    {
        if (SelectedTariff != CreateOrderTariffChoice.None &&
            !CreateOrderWizard.IsTariffAvailable(
                SelectedTariff,
                DangerousGoodsChoice,
                UnpackagedFood,
                ParsedEstimatedWeightKg))
        {
            SelectedTariff = CreateOrderTariffChoice.None;
        }
    }

    /// <summary>
    /// Picks one of three branches by phase. In the measures confirmation phase it only refreshes
    /// the packaging limit properties and the GoNext command. In TariffOffer with loaded tariffs it
    /// re-filters the list. Otherwise it only re-raises the tariff banners.
    /// </summary>
    private void RefreshPosylochkaFilterIfNeeded()
    {
        if (Phase == CreateOrderPhase.ConfirmMeasuresInsurance)
        {
            OnPropertyChanged(nameof(PackagingExceedsPosylochkaLimits));
            OnPropertyChanged(nameof(PackagingPosylochkaOverflowBanner));
            OnPropertyChanged(nameof(ShowPackagingPosylochkaOverflow));
            OnPropertyChanged(nameof(CanConfirmPackagingMeasures));
            OnPropertyChanged(nameof(PackagingMeasuresSummary));
            GoNextCommand.NotifyCanExecuteChanged();
            return;
        }

        // Outside TariffOffer, or with no tariffs loaded yet, there is nothing to filter, so only
        // the banner properties are re-raised.
        if (Phase != CreateOrderPhase.TariffOffer || _allLoadedTariffs.Count == 0)
        {
            OnPropertyChanged(nameof(PosylochkaFitBanner));
            OnPropertyChanged(nameof(ShowPosylochkaFitBanner));
            OnPropertyChanged(nameof(MagistralExpressHiddenBanner));
            OnPropertyChanged(nameof(ShowMagistralExpressHiddenBanner));
            OnPropertyChanged(nameof(DominatedExpressWarehouseHiddenBanner));
            OnPropertyChanged(nameof(ShowDominatedExpressWarehouseHiddenBanner));
            return;
        }

        // The blocked Ek5 selection is cleared after the filter runs, so it is checked against the
        // list as just filtered.
        ApplyTariffFilter();
        ClearBlockedEk5TariffSelection();
    }
}
