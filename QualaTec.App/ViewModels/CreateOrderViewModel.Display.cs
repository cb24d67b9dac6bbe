/*
 * Computes the display state of an order-creation wizard from the view model's current phase,
 * scenario, selected tariff, measurements and quote fields. It produces panel visibility flags,
 * button texts, cart lines, insurance wording and the hints that explain why Next or Create is
 * blocked. No member here stores data: every getter recomputes on each read. Bindings therefore
 * refresh only when change notifications are raised for these names, as
 * NotifyTariffOfferAlertsChanged does for the three alert properties. Parsing, money formatting
 * and rule checks are delegated to static CreateOrderWizard helpers, so the code here mostly picks
 * a case and assembles text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using QualaTec.Core.Orders;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    public string PhaseTitle => CreateOrderWizard.GetTitle(Phase);

    /// <summary>На шаге тарифа, когда доступна только «Посылочка», — своя инструкция.</summary>
    public string PhaseInstruction =>
        Phase == CreateOrderPhase.TariffOffer && IsOnlyPosylochkaTariffOffer
            ? CreateOrderWizard.TariffOfferInstructionPosylochkaOnly
            : CreateOrderWizard.GetInstruction(Phase);

    /// <summary>
    /// Compared with null below, so a null result from GetLinearProgress means the current phase
    /// has no progress text to show.
    /// </summary>
    public string LinearProgress => CreateOrderWizard.GetLinearProgress(Phase);

    public bool ShowLinearProgress => LinearProgress is not null;

    public bool ShowChooseScenario => Phase == CreateOrderPhase.ChooseScenario;

    public bool ShowQualify => Phase == CreateOrderPhase.QualifySender;

    public bool ShowBlockedContract => Phase == CreateOrderPhase.BlockedHasContract;

    public bool ShowBusinessLead => Phase == CreateOrderPhase.BusinessLead;

    public bool ShowSafetyRefuse => Phase == CreateOrderPhase.SafetyRefuse;

    public bool ShowSafetyRestrictions => Phase == CreateOrderPhase.SafetyRestrictions;

    public bool ShowMeasureEstimate => Phase == CreateOrderPhase.MeasureEstimate;

    public bool ShowDestinationCity => Phase == CreateOrderPhase.DestinationCity;

    public bool ShowTariff => Phase == CreateOrderPhase.TariffOffer;

    public bool ShowPackaging => Phase == CreateOrderPhase.PackagingCalc;

    public bool ShowConfirmMeasuresInsurance => Phase == CreateOrderPhase.ConfirmMeasuresInsurance;

    /// <summary>
    /// True only on the ConfirmMeasuresInsurance phase, when the compatibility check rejects the
    /// current selection. The weight is passed already parsed and is null if the text does not
    /// parse. The overflow banner, its visibility flag and CanConfirmPackagingMeasures all derive
    /// from this value.
    /// </summary>
    public bool PackagingExceedsPosylochkaLimits =>
        Phase == CreateOrderPhase.ConfirmMeasuresInsurance
        && !CreateOrderWizard.IsSelectedPosylochkaStillCompatible(
            SelectedTariff,
            SelectedPackagePresetCode,
            EstimatedLengthCm,
            EstimatedWidthCm,
            EstimatedHeightCm,
            ParsedEstimatedWeightKg);

    /// <summary>
    /// Empty text when the parcel still fits, so a bound label shows nothing.
    /// </summary>
    public string PackagingPosylochkaOverflowBanner =>
        PackagingExceedsPosylochkaLimits
            ? "Вес или размер не подходят для «Посылочки». Вернитесь к шагу измерения или выберите другой способ доставки (до пункта выдачи / до двери)."
            : string.Empty;

    public bool ShowPackagingPosylochkaOverflow => PackagingExceedsPosylochkaLimits;

    /// <summary>
    /// Outside the confirm phase the overflow flag is false, so confirming counts as allowed there.
    /// </summary>
    public bool CanConfirmPackagingMeasures => !PackagingExceedsPosylochkaLimits;

    /// <summary>
    /// During the confirm phase exactly one of these two measure panels is visible, chosen by
    /// whether Posylochka is the selected tariff.
    /// </summary>
    public bool ShowPackagingEditableMeasures =>
        ShowConfirmMeasuresInsurance && !IsPosylochkaSelected;

    public bool ShowPackagingPosylochkaMeasures =>
        ShowConfirmMeasuresInsurance && IsPosylochkaSelected;

    public string PackagingMeasuresHint =>
        IsPosylochkaSelected
            ? "Для «Посылочки» вес и размер задаются на шаге измерения — здесь только подтвердите, что после упаковки всё ещё подходит. Чтобы изменить — кнопка «Изменить размер»."
            : "Уточните вес и размер после упаковки — они могли измениться.";

    public string PackagingConfirmMeasuresLabel =>
        IsPosylochkaSelected
            ? "Подтверждаю: вес и размер подходят для «Посылочки» (после упаковки в норме)"
            : "Подтвердил вес и размер после упаковки";

    public string PackagingMeasuresSummary
    {
        get
        {
            // The weight is shown as the trimmed raw text, not the parsed value, so text that
            // fails to parse still appears verbatim with the unit appended.
            var weight = string.IsNullOrWhiteSpace(EstimatedWeightKg)
                ? "—"
                : EstimatedWeightKg.Trim() + " кг";

            // The size is shown only if all three dimensions parse; otherwise the whole size
            // becomes a not-set note. The "0.##" format keeps up to two decimals and uses the
            // current culture's separator, so 30, 20.5 and 10 render like 30×20,5×10 under a
            // Russian culture.
            if (CreateOrderWizard.TryParsePackageDimensionsCm(
                    EstimatedLengthCm,
                    EstimatedWidthCm,
                    EstimatedHeightCm,
                    out var length,
                    out var width,
                    out var height))
            {
                return $"{weight} · {length:0.##}×{width:0.##}×{height:0.##} см";
            }

            return $"{weight} · размер не задан";
        }
    }

    /// <summary>
    /// The four phases that show tariff lists, packaging or the final summary use the wider layout.
    /// </summary>
    public bool ShowWideWizardLayout =>
        ShowTariff || ShowPackaging || ShowConfirmMeasuresInsurance || ShowFinalize;

    public bool ShowUpsell => Phase == CreateOrderPhase.Upsell;

    public bool ShowSenderByPhone => Phase == CreateOrderPhase.SenderByPhone;

    public bool ShowReceiverByPhone => Phase == CreateOrderPhase.ReceiverByPhone;

    public bool ShowFinalize => Phase == CreateOrderPhase.FinalizeSummary;

    /// <summary>
    /// Based on the step number rather than the progress text, so navigation and the progress line
    /// can be toggled independently.
    /// </summary>
    public bool ShowLinearNav => CreateOrderWizard.GetLinearStepNumber(Phase) is not null;

    /// <summary>
    /// The action bar, and with it the finish-consultation button, appears on every phase except
    /// the initial scenario choice.
    /// </summary>
    public bool ShowWizardActionBar => Phase != CreateOrderPhase.ChooseScenario;

    public bool ShowRefuseButton => Phase == CreateOrderPhase.SafetyRefuse;

    public bool ShowFinishConsultationButton => ShowWizardActionBar;

    public bool ShowCreateOrderTrackChecks => Phase == CreateOrderPhase.FinalizeSummary;

    public bool IsOrderScenario => Scenario == CreateOrderScenarioKind.Order;

    public bool IsConsultationScenario => Scenario == CreateOrderScenarioKind.Consultation;

    /// <summary>
    /// The `is ... or ...` pattern applies to Phase alone, so the nudge shows in the consultation
    /// scenario on either the tariff or the final summary phase.
    /// </summary>
    public bool ShowConsultationNudge =>
        Scenario == CreateOrderScenarioKind.Consultation
        && Phase is CreateOrderPhase.TariffOffer or CreateOrderPhase.FinalizeSummary;

    /// <summary>
    /// The default arm covers any scenario value other than Order and Consultation, such as before
    /// one has been chosen.
    /// </summary>
    public string WizardModeSubtitle =>
        Scenario switch
        {
            CreateOrderScenarioKind.Order => "Режим: отправка сейчас",
            CreateOrderScenarioKind.Consultation => "Режим: спросили цену · постарайтесь оформить",
            _ => "Приём отправления · частные лица без договора",
        };

    /// <summary>
    /// The relational pattern depends on the numeric order of CreateOrderPhase members: every phase
    /// declared between SafetyRefuse and ConfirmMeasuresInsurance shows Back. Reordering the enum
    /// changes which phases get it.
    /// </summary>
    public bool ShowBack =>
        Phase == CreateOrderPhase.QualifySender
        || Phase is >= CreateOrderPhase.SafetyRefuse
            and <= CreateOrderPhase.ConfirmMeasuresInsurance;

    public string NextButtonText =>
        Phase == CreateOrderPhase.FinalizeSummary ? "Создать заказ" : "Далее";

    public bool IsExpressSelected => SelectedTariff == CreateOrderTariffChoice.ExpressToDoor;

    public bool IsEconomySelected => SelectedTariff == CreateOrderTariffChoice.EconomyToDoor;

    public bool IsPickupSelected => SelectedTariff == CreateOrderTariffChoice.ToPickupPoint;

    public bool IsPosylochkaSelected => SelectedTariff == CreateOrderTariffChoice.Posylochka;

    /// <summary>
    /// Null when the weight text does not parse. Tariff availability, banners and Posylochka checks
    /// all read this value.
    /// </summary>
    public decimal? ParsedEstimatedWeightKg =>
        CreateOrderWizard.TryParseWeightKg(EstimatedWeightKg, out var weight)
            ? weight
            : null;

    public bool HasSelectedEk5Tariff => !string.IsNullOrWhiteSpace(SelectedEk5TariffCode);

    /// <summary>
    /// An approximate price is shown only while the tariff list is visible and a tariff code has
    /// been picked.
    /// </summary>
    public bool ShowApproximatePrice => ShowTariffChoices && HasSelectedEk5Tariff;

    public bool HasReceiverCity => !string.IsNullOrWhiteSpace(ReceiverCityUuid);

    /// <summary>Тарифы имеют смысл, когда посылка взвешена и выбран город получателя.</summary>
    public bool ShowTariffChoices => VisualEstimateDone && ParsedEstimatedWeightKg is not null && HasReceiverCity;

    /// <summary>
    /// The clear button stays visible while either a city is chosen or unsubmitted query text
    /// remains.
    /// </summary>
    public bool ShowClearReceiverCity => HasReceiverCity || !string.IsNullOrWhiteSpace(ReceiverCityQuery);

    public bool ShowCitySuggestions => ShowCitySuggestionList && CitySuggestions.Count > 0;

    public bool ShowPopularCities => ShowDestinationCity && PopularCities.Count > 0;

    public bool ShowPopularPackageDescriptions => ShowSafetyRefuse && PopularPackageDescriptions.Count > 0;

    public bool ShowPackagingExtraServices => PackagingExtraServices.Count > 0;

    /// <summary>
    /// Separates an empty search result from having no services at all: the message appears only
    /// when services exist but the filter removed every one.
    /// </summary>
    public bool ShowPackagingExtraSearchEmpty => PackagingExtraServices.Count > 0 && FilteredPackagingExtraServices.Count == 0;

    public bool ShowCartExtraLines => CartExtraLines.Count > 0;

    public bool ShowSenderContragentSuggestions => SenderContragentSuggestions.Count > 0;

    public bool ShowReceiverContragentSuggestions => ReceiverContragentSuggestions.Count > 0;

    public bool ShowPickupOfficeSuggestions => PickupOfficeSuggestions.Count > 0;

    /// <summary>
    /// Clearing is offered when either a chosen office or typed query exists, but the selected card
    /// needs both an identifier and a name.
    /// </summary>
    public bool ShowClearPickupOffice =>
        !string.IsNullOrWhiteSpace(FinalizePickupOfficeUuid) || !string.IsNullOrWhiteSpace(FinalizePickupOfficeQuery);

    public bool ShowPickupOfficeSelectedCard =>
        !string.IsNullOrWhiteSpace(FinalizePickupOfficeUuid) && !string.IsNullOrWhiteSpace(FinalizePickupOfficeName);

    public string PickupOfficeSearchHint
    {
        get
        {
            // Checks run in priority order: an ongoing search first, then a completed selection,
            // then a missing city, and finally a prompt that names the chosen city.
            if (IsSearchingPickupOffice)
                return "Ищем пункты выдачи…";
            if (ShowPickupOfficeSelectedCard)
                return "Пункт выдачи выбран — можно создавать заказ.";
            if (!HasReceiverCity)
                return "Сначала выберите город получателя.";
            return $"Введите адрес, название или код пункта в городе «{ReceiverCityName}» и выберите из списка.";
        }
    }

    /// <summary>
    /// The breakdown panel also appears while loading or after a failure, so the operator sees the
    /// status rather than a bare delivery price.
    /// </summary>
    public bool ShowTariffInsuranceBreakdown =>
        ShowApproximatePrice
        && (IsLoadingInsuranceQuote
            || TariffInsuranceQuote is not null
            || TariffMandatoryBox is not null
            || _tariffExtraLines.Count > 0
            || InsuranceQuoteFailed);

    /// <summary>Короткая сумма для шага 8.</summary>
    public string SelectedTariffCostLabel
    {
        // Cascade: empty without a tariff; the delivery cost plus a pending note while insurance
        // loads; the combined SpeakTotal once any insurance, box or extra line exists. Otherwise
        // ApproximatePrice is parsed with the invariant culture, so a dot is the decimal
        // separator. If that fails, a positive delivery cost is used, and if none remains the
        // label is empty.
        get
        {
            if (!HasSelectedEk5Tariff)
                return string.Empty;

            if (IsLoadingInsuranceQuote)
                return $"{CreateOrderWizard.FormatMoneyRub(SelectedDeliveryCost)} · считаем страховку…";

            if (TariffInsuranceQuote is not null
                || TariffMandatoryBox is not null
                || _tariffExtraLines.Count > 0)
            {
                return $"{CreateOrderWizard.FormatMoneyRub(CreateOrderWizard.SpeakTotal(SelectedDeliveryCost, TariffInsuranceQuote, TariffMandatoryBox, TariffCalculationTotalCost, _tariffExtraLines))} сказать клиенту";
            }

            return decimal.TryParse(
                       ApproximatePrice,
                       NumberStyles.Number,
                       CultureInfo.InvariantCulture,
                       out var total)
                ? CreateOrderWizard.FormatMoneyRub(total)
                : SelectedDeliveryCost > 0m
                    ? CreateOrderWizard.FormatMoneyRub(SelectedDeliveryCost)
                    : string.Empty;
        }
    }

    public string TariffInsuranceBreakdownLabel
    {
        get
        {
            // Loading and failure are checked before formatting. On failure the text warns against
            // quoting the delivery cost alone as the total.
            if (IsLoadingInsuranceQuote)
                return "Считаем страховку и объявленную стоимость…";

            if (InsuranceQuoteFailed)
            {
                return
                    $"Доставка {CreateOrderWizard.FormatMoneyRub(SelectedDeliveryCost)} · страховку не удалось загрузить — не называйте клиенту только доставку как «итого»";
            }

            return CreateOrderWizard.FormatTariffInsuranceBreakdown(
                SelectedDeliveryCost,
                TariffInsuranceQuote,
                TariffMandatoryBox,
                _tariffExtraLines);
        }
    }

    public bool IsTariffFilterAll =>
        TariffListFilter == CreateOrderTariffListFilter.All;

    public bool IsTariffFilterExpressDoor =>
        TariffListFilter == CreateOrderTariffListFilter.ExpressToDoor;

    public bool IsTariffFilterEconomyDoor =>
        TariffListFilter == CreateOrderTariffListFilter.EconomyToDoor;

    public bool IsTariffFilterPickup =>
        TariffListFilter == CreateOrderTariffListFilter.ToPickupPoint;

    /// <summary>
    /// While tariffs are still loading, an empty list shows the count label with zero instead of
    /// the no-tariffs message.
    /// </summary>
    public string FilteredTariffsCountLabel =>
        AvailableTariffs.Count == 0 && !IsLoadingTariffs
            ? "Нет тарифов в этом фильтре"
            : $"Показано: {AvailableTariffs.Count}";

    public string RouteSummaryLine
    {
        get
        {
            // Missing ends of the route are replaced by question placeholders, so the line always
            // has both sides.
            var from = string.IsNullOrWhiteSpace(SenderOfficeLabel) ? "откуда?" : SenderOfficeLabel;
            var to = string.IsNullOrWhiteSpace(ReceiverCityName) ? "куда?" : ReceiverCityName;
            return from + "  →  " + to;
        }
    }

    public string CartTariffLine
    {
        get
        {
            if (!HasSelectedEk5Tariff)
                return "Тариф не выбран";

            // The lookup may return null, for example if the list no longer holds the chosen
            // tariff; then only the tariff name is shown, without a mode.
            var quote = FindSelectedTariffQuote();
            var mode = quote?.ModeName;
            return string.IsNullOrWhiteSpace(mode)
                ? SelectedEk5TariffName
                : $"{SelectedEk5TariffName} · {mode}";
        }
    }

    /// <summary>
    /// A zero or negative delivery cost hides the line rather than showing a zero amount.
    /// </summary>
    public bool ShowCartDeliveryLine => HasSelectedEk5Tariff && SelectedDeliveryCost > 0m;

    public string CartDeliveryLine
    {
        get
        {
            if (!ShowCartDeliveryLine)
                return string.Empty;

            return $"Доставка · {CreateOrderWizard.FormatMoneyRub(SelectedDeliveryCost)}";
        }
    }

    public bool ShowCartBoxLine => HasSelectedEk5Tariff && TariffMandatoryBox is not null;

    public string CartBoxLine
    {
        get
        {
            if (TariffMandatoryBox is null)
                return string.Empty;

            // The box name falls back to its code when the name is blank. This getter checks only
            // the box itself; the tariff-selected check lives in ShowCartBoxLine.
            var name = string.IsNullOrWhiteSpace(TariffMandatoryBox.Name)
                ? TariffMandatoryBox.Code
                : TariffMandatoryBox.Name;
            return $"Короб · {CreateOrderWizard.FormatMoneyRub(TariffMandatoryBox.Fee)} ({name})";
        }
    }

    /// <summary>
    /// Hidden while insurance is loading, and shown after a load either produced a quote or failed.
    /// </summary>
    public bool ShowCartInsuranceLine =>
        HasSelectedEk5Tariff && !IsLoadingInsuranceQuote
        && (TariffInsuranceQuote is not null || InsuranceQuoteFailed);

    public string CartInsuranceLine
    {
        get
        {
            // A failure takes precedence even when a quote object is present. A zero fee is shown
            // as a dash, and Required picks the mandatory or optional tag.
            if (InsuranceQuoteFailed)
                return "Страховка · не загружена";

            if (TariffInsuranceQuote is null)
                return string.Empty;

            var fee = TariffInsuranceQuote.Fee > 0m
                ? CreateOrderWizard.FormatMoneyRub(TariffInsuranceQuote.Fee)
                : "—";
            var kind = TariffInsuranceQuote.Required ? "обяз." : "по желанию";
            return $"Страховка · {fee} ({kind})";
        }
    }

    public string CartTotalLabel
    {
        get
        {
            if (!HasSelectedEk5Tariff)
                return "Итого: —";

            if (IsLoadingInsuranceQuote)
                return "Итого: считаем…";

            // The spoken total comes from ResolveSpeakTotalAmount; zero or less is shown as a
            // dash, the same as having no tariff.
            var total = ResolveSpeakTotalAmount();
            if (total <= 0m)
                return "Итого: —";

            return $"Итого: {CreateOrderWizard.FormatMoneyRub(total)}";
        }
    }

    public bool ShowPackagingInsuranceStatus =>
        ShowConfirmMeasuresInsurance
        && (IsLoadingInsuranceQuote || TariffInsuranceQuote is not null || InsuranceQuoteFailed);

    /// <summary>Чётко: обязательна или нет страховка, на какую сумму и как озвучить отправителю.</summary>
    public string PackagingInsuranceStatusText
    {
        get
        {
            // Status messages for loading, failure and a missing quote come first; only with a
            // quote in hand is the wording about the fee and coverage built.
            if (IsLoadingInsuranceQuote)
                return "Считаем страховку…";

            if (InsuranceQuoteFailed)
                return "Страховку не удалось загрузить — не называйте клиенту только доставку как «итого».";

            if (TariffInsuranceQuote is null)
                return "Страховка: нет данных — вернитесь к выбору доставки или пересчитайте.";

            // Null when the declared cost does not parse. The `is > 0m` pattern treats null the
            // same as zero.
            var declared = TryParseDeclaredCost();
            // Coverage prefers the operator's declared cost, then the quote's minimum declared
            // cost, then a dash. For example, with an empty declared field and a minimum of 3000,
            // the text reports coverage on the formatted 3000.
            var insuredOn = declared is > 0m
                ? CreateOrderWizard.FormatMoneyRub(declared.Value)
                : TariffInsuranceQuote.MinDeclaredCost > 0m
                    ? CreateOrderWizard.FormatMoneyRub(TariffInsuranceQuote.MinDeclaredCost)
                    : "—";

            var fee = TariffInsuranceQuote.Fee > 0m
                ? CreateOrderWizard.FormatMoneyRub(TariffInsuranceQuote.Fee)
                : "уточните по сумме объявления";

            // The mandatory branch also states the minimum declared cost when it is positive. Both
            // branches ask the operator to offer a higher coverage.
            if (TariffInsuranceQuote.Required)
            {
                var min = TariffInsuranceQuote.MinDeclaredCost > 0m
                    ? CreateOrderWizard.FormatMoneyRub(TariffInsuranceQuote.MinDeclaredCost)
                    : null;
                var minNote = min is null
                    ? string.Empty
                    : $" Минимум объявленной стоимости: {min}.";

                return
                    $"Обязательная страховка. Озвучьте отправителю: сбор {fee}, покрыто на {insuredOn}.{minNote} "
                    + "Предложите увеличить объявленную стоимость, если содержимое дороже.";
            }

            return
                $"Страховка не обязательна. Озвучьте: сбор {fee}, покрытие {insuredOn}. "
                + "Предложите застраховать или увеличить покрытие.";
        }
    }

    /// <summary>
    /// The floor hint appears only on the confirm phase and only when the quote reports a positive
    /// minimum.
    /// </summary>
    public bool ShowDeclaredCostFloorHint =>
        ShowConfirmMeasuresInsurance && TariffInsuranceQuote?.MinDeclaredCost is > 0m;

    /// <summary>
    /// The property pattern rejects a null quote and a non-positive minimum in one test, so the
    /// concatenation below always has a quote to read.
    /// </summary>
    public string DeclaredCostFloorHint =>
        TariffInsuranceQuote is not { MinDeclaredCost: > 0m }
            ? string.Empty
            : "Не ниже " + CreateOrderWizard.FormatMoneyRub(TariffInsuranceQuote.MinDeclaredCost)
                         + " — иначе ЭК5 отклонит создание.";

    /// <summary>
    /// Comparing with true treats a missing quote as not required, so the optional wording is used.
    /// </summary>
    public string OfferInsuranceCheckLabel =>
        TariffInsuranceQuote?.Required == true
            ? "Сообщил про обязательную страховку: сбор, на сколько застраховано, предложил увеличить"
            : "Предложил страховку: озвучил сбор и покрытие, предложил увеличить";

    public bool IsDangerousGoodsNone =>
        DangerousGoodsChoice == CreateOrderDangerousGoodsChoice.None;

    public bool IsDangerousGoodsClass9 =>
        DangerousGoodsChoice == CreateOrderDangerousGoodsChoice.AllowedClass9;

    /// <summary>
    /// Air restriction, class 9 surcharge and weight banners come from helpers; each Show flag
    /// simply tests for a non-empty result.
    /// </summary>
    public bool AirTransportRestricted =>
        CreateOrderWizard.BlocksAirTransport(DangerousGoodsChoice, UnpackagedFood);

    public string AirRestrictionBanner =>
        CreateOrderWizard.GetAirRestrictionBanner(DangerousGoodsChoice, UnpackagedFood);

    public bool ShowAirRestrictionBanner => !string.IsNullOrEmpty(AirRestrictionBanner);

    public string Class9SurchargeBanner =>
        CreateOrderWizard.GetClass9SurchargeBanner(DangerousGoodsChoice);

    public bool ShowClass9SurchargeBanner => !string.IsNullOrEmpty(Class9SurchargeBanner);

    public string WeightRestrictionBanner =>
        CreateOrderWizard.GetWeightRestrictionBanner(ParsedEstimatedWeightKg);

    public bool ShowWeightRestrictionBanner => !string.IsNullOrEmpty(WeightRestrictionBanner);

    /// <summary>
    /// Builds the full note list on every read, so visibility always matches the summary and dialog
    /// text.
    /// </summary>
    public bool ShowTariffOfferAlerts =>
        Phase == CreateOrderPhase.TariffOffer && CollectTariffOfferAlertNotes().Count > 0;

    public string TariffOfferAlertsSummary
    {
        get
        {
            var notes = CollectTariffOfferAlertNotes();
            if (notes.Count == 0)
                return string.Empty;

            if (notes.Count == 1)
            {
                var one = notes[0];
                // A single note longer than 96 characters is cut to its first 93, trailing spaces
                // are trimmed and an ellipsis is added. A 120-character note thus shrinks to at
                // most 94 characters.
                return one.Length > 96 ? one[..93].TrimEnd() + "…" : one;
            }

            // With two or more notes, only their count is shown, and the full text is left to the
            // dialog.
            return $"{notes.Count} ограничения по тарифам — нажмите, чтобы прочитать";
        }
    }

    public string TariffOfferAlertsDialogBody
    {
        get
        {
            var notes = CollectTariffOfferAlertNotes();
            if (notes.Count == 0)
                return string.Empty;

            // Notes are numbered from 1 and separated by a blank line, in the order the collector
            // added them.
            return string.Join(
                "\n\n",
                notes.Select((n, i) => $"{i + 1}. {n}"));
        }
    }

    /// <summary>
    /// Empty outside the tariff phase. The Posylochka fit banner displaces the weight banner
    /// through the else-if, so at most one of the two appears. The consultation, air and class 9
    /// notes follow in fixed order, for at most four notes.
    /// </summary>
    private List<string> CollectTariffOfferAlertNotes()
    {
        if (Phase != CreateOrderPhase.TariffOffer)
            return new List<string>();

        var notes = new List<string>();
        if (ShowPosylochkaFitBanner)
            notes.Add(PosylochkaFitBanner);
        else if (ShowWeightRestrictionBanner)
            notes.Add(WeightRestrictionBanner);

        if (ShowConsultationNudge)
            notes.Add(ConsultationNudgeBanner);
        if (ShowAirRestrictionBanner)
            notes.Add(AirRestrictionBanner);
        if (ShowClass9SurchargeBanner)
            notes.Add(Class9SurchargeBanner);

        return notes;
    }

    /// <summary>
    /// These three properties are computed, so code that changes banner inputs must call this to
    /// refresh the bindings. It does not raise notifications for the individual banner properties.
    /// </summary>
    private void NotifyTariffOfferAlertsChanged()
    {
        OnPropertyChanged(nameof(ShowTariffOfferAlerts));
        OnPropertyChanged(nameof(TariffOfferAlertsSummary));
        OnPropertyChanged(nameof(TariffOfferAlertsDialogBody));
    }

    /// <summary>
    /// The parsed weight may be null, and the helper receives it as is.
    /// </summary>
    public bool IsExpressTariffAvailable =>
        CreateOrderWizard.IsTariffAvailable(
            CreateOrderTariffChoice.ExpressToDoor,
            DangerousGoodsChoice,
            UnpackagedFood,
            ParsedEstimatedWeightKg);

    /// <summary>
    /// The party check runs first, and the &amp;&amp; skips the tariff rule check when the parties
    /// do not qualify.
    /// </summary>
    public bool IsPosylochkaTariffAvailable =>
        CreateOrderWizard.IsPosylochkaAllowedForParties(SenderIsPrivatePerson, ReceiverIsPrivatePerson)
        && CreateOrderWizard.IsTariffAvailable(
            CreateOrderTariffChoice.Posylochka,
            DangerousGoodsChoice,
            UnpackagedFood,
            ParsedEstimatedWeightKg);

    /// <summary>
    /// A constant true, so the Posylochka party check effectively varies only with the sender kind.
    /// </summary>
    public bool ReceiverIsPrivatePerson => true;

    public bool SenderIsPrivatePerson => SenderKind == CreateOrderSenderKind.PrivatePerson;

    public bool ShowExpressUnavailableHint => !IsExpressTariffAvailable;

    public bool ShowPosylochkaUnavailableHint => !IsPosylochkaTariffAvailable;

    public string AllowedDangerousGoodsHint =>
        "Можно отправлять повербанки и литиевые батареи (это «класс 9»). "
        + "Цена будет чуть выше — система сама добавит услугу «Опасный груз». "
        + "Самолёт не запрещаем.";

    public string ProhibitedCargoTitle => "Такое отправлять нельзя";

    public string ProhibitedCargoDetails =>
        "Не берём скоропорт: свежие овощи и фрукты, охлаждёнку и заморозку, которым нужен холод."
        + "\n\n"
        + "Не берём опасное: взрывчатку и пиротехнику; баллоны с газом и аэрозоли; "
        + "бензин, ацетон, краски; то, что легко загорается; яды; радиоактивное; "
        + "кислоты и обычные автомобильные аккумуляторы."
        + "\n\n"
        + "Если клиент принёс такое — вежливо откажите и не оформляйте.";

    public string ProhibitedCargoConfirmLabel =>
        "Проверил: нет скоропорта и нет запрещённого опасного груза";

    public string UnpackagedFoodHint =>
        "Еда не в заводской упаковке (например, в пакете или контейнере) — самолётом не отправим, только по земле.";

    public string SupportChatHint =>
        "Не уверены, можно ли отправлять? Спросите в чате поддержки сотрудников BELVAVIO — не оформляйте наугад.";

    public string VisualEstimateLabel =>
        "Взвесил и измерил посылку (с запасом на коробку/плёнку; на этом шаге можно примерно)";

    public string VisualEstimateHint =>
        "Поставьте посылку на весы и измерьте длину, ширину и высоту. Добавьте запас на коробку или плёнку. "
        + "Если вес больше 18 кг — тариф «Посылочка» с низкой ценой уже не подойдёт. "
        + "Точнее можно будет поправить после упаковки. "
        + "Кнопки готовых размеров ниже: подставляют размеры; вес — только если поле веса ещё пустое.";

    public string ReceiverCityHint =>
        "Спросите, в какой город едет посылка — от города зависит цена. "
        + "Конкретный пункт выдачи или адрес «до двери» выберете в конце; сейчас нужен только город.";

    /// <summary>
    /// These texts come from helpers that switch wording on whether Posylochka is the only tariff
    /// offered.
    /// </summary>
    public string TariffOfferPriorityBanner =>
        CreateOrderWizard.GetTariffOfferPriorityBanner(IsOnlyPosylochkaTariffOffer);

    public string DeliveryModeManagerHint =>
        CreateOrderWizard.GetDeliveryModeManagerHint(IsOnlyPosylochkaTariffOffer);

    public string TariffManagerPitchTitle =>
        CreateOrderWizard.GetTariffManagerPitchTitle(IsOnlyPosylochkaTariffOffer);

    public string TariffManagerPitchBody =>
        CreateOrderWizard.GetTariffManagerPitchBody(IsOnlyPosylochkaTariffOffer);

    public string TariffDoorVsPickupHint =>
        CreateOrderWizard.GetTariffDoorVsPickupHint(IsOnlyPosylochkaTariffOffer);

    public string TariffTransportLegend =>
        "Грузовик — по земле, самолёт — самолётом.";

    /// <summary>
    /// Empty when only Posylochka is offered, which hides the hint through ShowTariffCompareHint.
    /// </summary>
    public string TariffCompareHint =>
        IsOnlyPosylochkaTariffOffer
            ? string.Empty
            : "Сравнивайте срок и удобство, не только цену.";

    public bool ShowTariffCompareHint => !string.IsNullOrWhiteSpace(TariffCompareHint);

    public string OfferedDoorFirstLabel =>
        CreateOrderWizard.GetOfferedDoorFirstLabel(IsOnlyPosylochkaTariffOffer);

    public string NamedTariffOptionsLabel =>
        CreateOrderWizard.GetNamedTariffOptionsLabel(IsOnlyPosylochkaTariffOffer);

    public string EmphasizedSpeedAndModeLabel =>
        CreateOrderWizard.GetEmphasizedSpeedAndModeLabel(IsOnlyPosylochkaTariffOffer);

    public string TariffCoachingPrompt =>
        "Чтобы нажать «Далее» — отметьте, что уже сказали клиенту:";

    /// <summary>
    /// All three coaching checkboxes must be ticked; each is a separate bound flag.
    /// </summary>
    public bool TariffCoachingComplete =>
        OfferedDoorFirst && NamedTariffOptionsWithPrice && EmphasizedSpeedAndMode;

    public string? TariffNextBlockedHint
    {
        // Returns the first unmet condition, in this order: coaching, selection, the quote still
        // present in the list, the air restriction, a general block, then a loaded price. The air
        // restriction is checked before the general block so its more specific message wins. Null
        // means none of these checks blocks Next, and it is always null outside the tariff phase.
        get
        {
            if (Phase != CreateOrderPhase.TariffOffer)
                return null;

            if (!TariffCoachingComplete)
                return "Нужно отметить 3 пункта выше — без этого «Далее» неактивна.";

            if (!HasSelectedEk5Tariff || SelectedTariff == CreateOrderTariffChoice.None)
                return "Выберите способ доставки слева.";

            var quote = FindSelectedTariffQuote();
            if (quote is null)
                return "Выбранный тариф пропал из списка — выберите снова слева.";

            if (CreateOrderWizard.IsQuoteBlockedByAirRestriction(quote, DangerousGoodsChoice, UnpackagedFood))
                return "Этот вариант самолётом. При еде не в заводской упаковке выберите тариф по земле (иконка машины).";

            if (IsQuoteBlocked(quote))
                return "Этот тариф сейчас недоступен — выберите другой слева.";

            if (string.IsNullOrWhiteSpace(ApproximatePrice))
                return "Дождитесь цены выбранного тарифа.";

            return null;
        }
    }

    public bool ShowTariffNextBlockedHint => !string.IsNullOrWhiteSpace(TariffNextBlockedHint);

    public string? FinalizeCreateBlockedHint
    {
        // A previous rejection of the same variant is reported alone, using its stored message or
        // a default. Otherwise every missing item is collected and joined with "; ". For example,
        // a missing address plus an unticked business card yields one sentence listing both.
        get
        {
            if (Phase != CreateOrderPhase.FinalizeSummary)
                return null;

            if (IsSameCreateFailBlocked)
            {
                var detail = string.IsNullOrWhiteSpace(_blockedCreateMessage)
                    ? "ЭК5 отклонил этот вариант."
                    : _blockedCreateMessage.Trim();
                return detail + " Измените тариф, вес или размер — затем снова «Создать заказ».";
            }

            var missing = new List<string>();

            // Door versus pickup is decided partly by the quote's IsToDoor, which is null when the
            // selected quote cannot be found.
            var deliveryReady = CreateOrderWizard.IsFinalizeDeliveryPointReady(
                SelectedTariff,
                FindSelectedTariffQuote()?.IsToDoor,
                FinalizeDoorAddress,
                FinalizePickupOfficeCode,
                FinalizePickupOfficeName,
                FinalizePickupOfficeUuid);
            if (!deliveryReady)
                missing.Add(FinalizeNeedsDoorAddress ? "адрес получателя (улица, дом)" : "пункт выдачи");

            // Contact name and phone are each resolved from the party sender value and the client
            // value before the minimal-contact check.
            var contactName = CreateOrderWizard.ResolveSenderContactName(PartySenderFullName, ClientContactName);
            var contactPhone = CreateOrderWizard.ResolveSenderContactPhone(PartySenderPhone, ClientPhone);
            if (!CreateOrderWizard.HasMinimalClientContact(contactName, contactPhone))
                missing.Add("имя и телефон отправителя");

            if (!BusinessCardOffered)
                missing.Add("галочку «Предложил визитку»");

            if (missing.Count == 0)
                return null;

            return "Чтобы создать заказ, заполните: " + string.Join("; ", missing) + ".";
        }
    }

    /// <summary>
    /// Shown whenever the finalize hint produced any text, either a previous rejection or a list of
    /// missing items.
    /// </summary>
    public bool ShowFinalizeCreateBlockedHint => !string.IsNullOrWhiteSpace(FinalizeCreateBlockedHint);
}
