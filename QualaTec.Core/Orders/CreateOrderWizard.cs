/*
 * Holds the rules and operator-facing text for a step-by-step parcel order wizard, all as static
 * functions over their arguments with no shared mutable state. Phase helpers map each
 * CreateOrderPhase to a title, instruction, step number and neighbouring phase. Tariff helpers
 * take OrderTariffQuoteOption lists and decide which quotes to hide: postamat quotes, a Posylochka
 * that does not fit, a warehouse express beaten by Posylochka, a Magistral express without a clear
 * edge, and air quotes when air is blocked. They then build the banners and the spoken offer
 * script from what remains. Weight and size text is parsed with invariant culture after turning
 * commas into dots, and chargeable weight is the larger of physical and volumetric weight.
 * Contact, party and delivery-point checks gate finalisation, and the last helpers total and
 * format the price from delivery, mandatory box, insurance and extra lines.
 */
using System.Globalization;

namespace QualaTec.Core.Orders;

public static class CreateOrderWizard
{
    /// <summary>
    /// EK5 code of the «Опасный груз» (class 9) additional service used for tariff calculation.
    /// </summary>
    public const string Ek5DangerCargoServiceCode = "dangerCargo";

    /// <summary>EK5 display name of the «Опасный груз» additional service.</summary>
    public const string Ek5DangerCargoServiceName = "Опасный груз";

    /// <summary>
    /// Returned by GetClass9SurchargeBanner only when NeedsDangerCargoSurcharge holds, that is for
    /// the AllowedClass9 choice.
    /// </summary>
    public const string Class9SurchargeBanner = "В посылке есть батарея/повербанк — в цену уже включена услуга «Опасный груз». Суммы выше обычных.";

    public const string AllowedDangerousGoodsClassHint =
        "Можно отправлять повербанки и литиевые батареи (это «класс 9»). Цена будет чуть выше — система сама добавит услугу «Опасный груз». Самолёт не запрещаем.";

    public const string ProhibitedCargoTitle = "Такое отправлять нельзя";

    public const string ProhibitedCargoDetails =
        "Не берём скоропорт: свежие овощи и фрукты, охлаждёнку и заморозку, которым нужен холод.\n\n" +
        "Не берём опасное: взрывчатку и пиротехнику; баллоны с газом и аэрозоли; бензин, ацетон, краски; то, что легко загорается; яды; радиоактивное; кислоты и обычные автомобильные аккумуляторы.\n\n" +
        "Если клиент принёс такое — вежливо откажите и не оформляйте.";

    public const string ProhibitedCargoConfirmLabel =
        "Проверил: нет скоропорта и нет запрещённого опасного груза";

    public const string UnpackagedFoodHint =
        "Еда не в заводской упаковке (например, в пакете или контейнере) — самолётом не отправим, только по земле.";

    public const string SupportChatHint =
        "Не уверены, можно ли отправлять? Спросите в чате поддержки сотрудников СДЭК — не оформляйте наугад.";

    public const string MultiPlaceGateTitle = "Одно место или несколько?";

    public const string MultiPlaceGateMessage =
        "Подумайте вместе с клиентом.\n\n" +
        "• Одно место — всё едет одной коробкой (или тем, что спокойно упакуете в одну). Так оформляем здесь.\n\n" +
        "• Несколько мест — клиент сдаёт две и больше отдельных коробок/пакетов, которые нельзя или не нужно объединять в одно. Это многоместное: в QualaTec так пока не оформляем, только в ЭК5.\n\n" +
        "Если сомневаетесь — лучше уточнить у коллег, чем оформить неверно.";

    public const string MultiPlaceGateSingleButton = "Одно место — далее";

    public const string MultiPlaceGateMultipleButton = "Несколько мест — в ЭК5";

    public const string MultiPlaceHandoffTitle = "Многоместное — оформляйте в ЭК5";

    public const string MultiPlaceHandoffMessage =
        "Чек-лист сохранится. Ниже — уже собранные данные: скопируйте и вставьте в ЭК5, чтобы не спрашивать клиента заново.\n\n" +
        "Если раньше многоместные в ЭК5 не оформляли — попросите помощи в чат-боте сотрудников или у коллег на смене. Не оформляйте наугад.";

    public const string MultiPlaceCloseReason = "Многоместное отправление — оформление в ЭК5";

    public const string VisualEstimateLabel = "Взвесил и измерил посылку (с запасом на коробку/плёнку; на этом шаге можно примерно)";

    public const string VisualEstimateHint =
        "Поставьте посылку на весы и измерьте длину, ширину и высоту. Добавьте запас на коробку или плёнку. Если вес больше 18 кг — тариф «Посылочка» с низкой ценой уже не подойдёт. Точнее можно будет поправить после упаковки. Кнопки готовых размеров ниже: подставляют размеры; вес — только если поле веса ещё пустое.";

    public const string PackagePresetsHint =
        "Кнопки готовых размеров: всегда подставляют Д×Ш×В; вес — только если поле веса пустое.";

    public const string ReceiverCityHint =
        "Спросите, в какой город едет посылка — от города зависит цена. Конкретный пункт выдачи или адрес «до двери» выберете в конце; сейчас нужен только город.";

    /// <summary>
    /// Default priority banner. GetTariffOfferPriorityBanner returns the PosylochkaOnly twin below
    /// when passed true, and every other text here with a PosylochkaOnly twin is chosen the same
    /// way by its own Get… method.
    /// </summary>
    public const string TariffOfferPriorityBanner =
        "Смотрите вилку цен: от … до …. Клиенту сначала предложите самый быстрый и/или самый удобный из всех доступных. Вариант с наименьшей ценой — только если отправитель сам настаивает на экономии.";

    public const string TariffOfferPriorityBannerPosylochkaOnly =
        "На этом направлении других тарифов нет — только «Посылочка»: до пункта выдачи в готовой коробке СДЭК. Назовите цену и спросите, подходит ли клиенту.";

    public const string DeliveryModeManagerHint =
        "Скажите клиенту вилку «от–до», затем предложите самый быстрый и удобный с ценой. Эконом / до пункта — только если отправитель настаивает. Когда согласился — отметьте в списке слева.";

    public const string DeliveryModeManagerHintPosylochkaOnly =
        "Единственный вариант — «Посылочка». Назовите цену, объясните до пункта и коробку СДЭК, отметьте слева.";

    public const string TariffManagerPitchTitle = "Как предлагать клиенту";

    public const string TariffManagerPitchTitlePosylochkaOnly = "Только «Посылочка»";

    public const string TariffManagerPitchBody =
        "1) Назовите цены: «от … до …» (уже со страховкой, когда посчиталось). 2) Предложите самый быстрый и удобный (часто «до двери» — курьер привезёт). 3) Вариант с наименьшей ценой — только если отправитель сам просит снизить цену. Грузовик — по земле, самолёт — самолётом.";

    public const string TariffManagerPitchBodyPosylochkaOnly =
        "1) Скажите: доступна только «Посылочка». 2) Назовите цену (со страховкой, когда посчиталось). 3) Объясните: заберут в пункте выдачи, упаковка — готовая коробка СДЭК. Сравнивать «быстрый / по цене» нечего — других тарифов нет.";

    public const string TariffOfferInstructionPosylochkaOnly =
        "Доступна только «Посылочка». Назовите цену, объясните до пункта выдачи и коробку СДЭК. Когда клиент согласен — выберите тариф слева.";

    public const string TariffDoorVsPickupHint =
        "«До двери» — курьер привезёт (удобно, особенно тяжёлое). «До пункта выдачи» — ниже по цене, клиент сам заберёт, как на WB.";

    public const string TariffDoorVsPickupHintPosylochkaOnly =
        "«Посылочка» — только до пункта выдачи: клиент сам заберёт, как на WB. Курьера «до двери» на этом направлении нет.";

    public const string TariffTransportLegend = "Грузовик — по земле, самолёт — самолётом.";

    public const string TariffCompareHint = "Сравнивайте срок и удобство, не только цену.";

    public const string OfferedDoorFirstLabel = "Сначала предложил самый быстрый / удобный (не сразу с наименьшей ценой)";

    public const string OfferedDoorFirstLabelPosylochkaOnly = "Объяснил: доступна только «Посылочка» до пункта выдачи в коробке СДЭК";

    public const string NamedTariffOptionsLabel = "Назвал вилку цен «от–до» со страховкой";

    public const string NamedTariffOptionsLabelPosylochkaOnly = "Назвал цену «Посылочки» со страховкой";

    public const string EmphasizedSpeedAndModeLabel = "Вариант с наименьшей ценой назвал только если отправитель сам настоял";

    public const string EmphasizedSpeedAndModeLabelPosylochkaOnly = "Клиент согласился на «Посылочку»";

    public const string ScenarioOrderHint = "Клиент здесь, у стойки, и хочет отправить посылку сейчас.";

    public const string ScenarioConsultationHint =
        "Звонок или «сколько будет стоить?». Постарайтесь всё равно оформить отправку; если нельзя — запишите имя и телефон.";

    public const string ScenarioPhoneHint =
        "Клиент спросит «а зачем вам мой номер?» — скажите спокойно: «Чтобы перезвонить, если что-то уточнится, и чтобы расчёт не потерялся». Звонит сам — номер уже на экране трубки. Не даёт — ничего страшного, можно без номера.";

    public const string ConsultationNudgeBanner =
        "Даже если пока только считают цену — цель всё равно оформить отправку. Не отпускайте без имени и телефона.";

    public const string ClientContactHint =
        "Контакт отправителя у стойки: для перезвона, если передумает, или если отправку сейчас не оформили.";

    public const string ConsultationCloseReasonPrompt =
        "Укажите причину, почему отправку сейчас не создали (обязательно).\n" +
        "Например: перезвонит, думает, нет размеров, только спросил цену.\n" +
        "ФИО и телефон — по желанию, если ещё не указывали на шагах.";

    public const string ReceiverDeliveryPointStubHint =
        "Если «до двери» — адрес получателя; если до пункта — начните вводить адрес или название, выберите из подсказок.";

    public const bool IncludePostamatTariffs = false;

    /// <summary>
    /// Returned by GetMagistralExpressHiddenBanner when at least one Magistral express quote is
    /// hidden by ShouldHideMagistralExpressQuote.
    /// </summary>
    public const string MagistralExpressHiddenBanner =
        "Тариф «Магистральный экспресс» спрятан: обычные варианты уже быстрее или ниже по цене. Он нужен для очень больших и тяжёлых посылок (от ~18 кг показываем всегда). Несколько мест в одной отправке пока здесь не оформляем.";

    /// <summary>
    /// Returned by GetDominatedExpressWarehouseHiddenBanner when at least one warehouse express
    /// quote is beaten by a cheaper, no-slower Posylochka quote.
    /// </summary>
    public const string DominatedExpressWarehouseHiddenBanner =
        "Дорогой экспресс «до пункта выдачи» спрятан: есть «Посылочка» с теми же или лучшими сроками и ниже по цене. Оставляем экспресс до двери и «Посылочку» — без путаницы.";

    public const string PosylochkaPartiesRuleHint =
        "«Посылочка» — только от человека к человеку (не от компании и не на компанию).";

    public const string PackagingPosylochkaOverflowHint =
        "Вес или размер не подходят для «Посылочки». Вернитесь к шагу измерения или выберите другой способ доставки (до пункта выдачи / до двери).";

    public const string PackagingPosylochkaConfirmHint =
        "Для «Посылочки» вес и размер задаются на шаге измерения — здесь только подтвердите, что после упаковки всё ещё подходит. Чтобы изменить — кнопка «Изменить размер».";

    /// <summary>
    /// Number of numbered steps. GetLinearStepNumber maps FinalizeSummary to this value and
    /// GetLinearProgress prints it as the total, so a new numbered phase also means raising this
    /// count.
    /// </summary>
    public const int LinearStepCount = 10;

    /// <summary>
    /// Estimates at or above this weight (&gt;=) count as heavy in TryBuildManagerOfferScript,
    /// which switches the pitch and offer lines to the wording about not carrying the parcel
    /// yourself.
    /// </summary>
    public const decimal HeavyCarryWeightKg = 5m;

    /// <summary>
    /// Cubic centimetres per kilogram for volumetric weight: a 50×40×30 cm box gives 60000 / 5000 =
    /// 12 kg by volume.
    /// </summary>
    public const decimal VolumetricWeightDivisor = 5000m;

    /// <summary>
    /// A Magistral express quote is never hidden above this chargeable weight. The test is strictly
    /// greater, so at exactly 18 kg it can still be hidden.
    /// </summary>
    public const decimal MagistralExpressAlwaysShowChargeableWeightKg = 18m;

    /// <summary>
    /// Strict upper weight limit for Posylochka in every check and banner here: 18 kg passes and
    /// 18.01 kg fails. The banners print it with format 0.
    /// </summary>
    public const decimal PosylochkaMaxWeightKg = 18m;

    /// <summary>
    /// Quotes with zero or negative cost are dropped first. An empty remainder gives false, so a
    /// list with no priced quote never counts as Posylochka-only.
    /// </summary>
    public static bool IsOnlyPosylochkaAvailable(IEnumerable<OrderTariffQuoteOption> quotes)
    {
        var list = quotes.Where(q => q.Cost > 0).ToList();
        return list.Count > 0 && list.All(q => q.IsPosylochka);
    }

    /// <summary>
    /// Each getter from here to GetEmphasizedSpeedAndModeLabel returns the PosylochkaOnly twin on
    /// true and the general text on false. Passing all of them the same flag keeps the screen
    /// consistent.
    /// </summary>
    public static string GetTariffOfferPriorityBanner(bool onlyPosylochka)
        => onlyPosylochka ? TariffOfferPriorityBannerPosylochkaOnly : TariffOfferPriorityBanner;

    public static string GetTariffManagerPitchTitle(bool onlyPosylochka)
        => onlyPosylochka ? TariffManagerPitchTitlePosylochkaOnly : TariffManagerPitchTitle;

    public static string GetTariffManagerPitchBody(bool onlyPosylochka)
        => onlyPosylochka ? TariffManagerPitchBodyPosylochkaOnly : TariffManagerPitchBody;

    public static string GetDeliveryModeManagerHint(bool onlyPosylochka)
        => onlyPosylochka ? DeliveryModeManagerHintPosylochkaOnly : DeliveryModeManagerHint;

    public static string GetTariffDoorVsPickupHint(bool onlyPosylochka)
        => onlyPosylochka ? TariffDoorVsPickupHintPosylochkaOnly : TariffDoorVsPickupHint;

    public static string GetOfferedDoorFirstLabel(bool onlyPosylochka)
        => onlyPosylochka ? OfferedDoorFirstLabelPosylochkaOnly : OfferedDoorFirstLabel;

    public static string GetNamedTariffOptionsLabel(bool onlyPosylochka)
        => onlyPosylochka ? NamedTariffOptionsLabelPosylochkaOnly : NamedTariffOptionsLabel;

    public static string GetEmphasizedSpeedAndModeLabel(bool onlyPosylochka)
        => onlyPosylochka ? EmphasizedSpeedAndModeLabelPosylochkaOnly : EmphasizedSpeedAndModeLabel;

    /// <summary>
    /// Null, empty and whitespace-only reasons all count as missing.
    /// </summary>
    public static bool HasConsultationCloseReason(string? reason)
        => !string.IsNullOrWhiteSpace(reason);

    /// <summary>
    /// Нужно ли ещё указать имя отправителя: нет ни имени из карточки, ни контакта у стойки.
    /// </summary>
    public static bool NeedsFinishContactName(string? partySenderName, string? clientContactName)
        => string.IsNullOrWhiteSpace(ResolveSenderContactName(partySenderName, clientContactName));

    /// <summary>
    /// Симметрично <see cref="NeedsFinishContactName"/> для телефона.
    /// </summary>
    public static bool NeedsFinishContactPhone(string? partySenderPhone, string? clientPhone)
        => !HasUsablePhone(ResolveSenderContactPhone(partySenderPhone, clientPhone));

    /// <summary>
    /// Hides on IsToPostamat alone, so every postamat quote is hidden whatever its cost or
    /// duration.
    /// </summary>
    public static bool ShouldHidePostamatQuote(OrderTariffQuoteOption option) =>
        option.IsToPostamat;

    /// <summary>
    /// All three dimensions must parse as positive numbers; otherwise volumetricKg stays 0 and the
    /// result is false. Example: 50, 40 and 30 cm give 60000 / 5000 = 12 kg and true.
    /// </summary>
    public static bool TryGetVolumetricWeightKg(string? lengthCm, string? widthCm, string? heightCm, out decimal volumetricKg)
    {
        volumetricKg = 0m;
        if (!TryParsePackageDimensionsCm(lengthCm, widthCm, heightCm, out var length, out var width, out var height))
        {
            return false;
        }

        volumetricKg = length * width * height / VolumetricWeightDivisor;
        return volumetricKg > 0m;
    }

    /// <summary>
    /// When both weights are known the larger wins, and when only one is known it is used alone.
    /// When neither is known the result is false and 0. Example: 10 kg on the scale and a 50×40×30
    /// cm box (12 kg volumetric) give 12 kg. A null or 0 kg weight with the same box also gives 12
    /// kg.
    /// </summary>
    public static bool TryGetChargeableWeightKg(
        decimal? physicalWeightKg,
        string? lengthCm,
        string? widthCm,
        string? heightCm,
        out decimal chargeableKg)
    {
        chargeableKg = 0m;
        // A null, zero or negative physical weight counts as unknown.
        var hasPhysical = physicalWeightKg is { } physical && physical > 0m;
        var hasVolumetric = TryGetVolumetricWeightKg(lengthCm, widthCm, heightCm, out var volumetric);
        if (!hasPhysical && !hasVolumetric)
        {
            return false;
        }

        if (hasPhysical && hasVolumetric)
        {
            chargeableKg = Math.Max(physicalWeightKg!.Value, volumetric);
            return true;
        }

        chargeableKg = hasPhysical ? physicalWeightKg!.Value : volumetric;
        return true;
    }

    /// <summary>
    /// Non-Magistral quotes are never hidden here. A Magistral quote stays visible for parcels
    /// above MagistralExpressAlwaysShowChargeableWeightKg and when there is no priced alternative.
    /// Otherwise it is hidden unless HasClearMagistralExpressAdvantage finds it faster and not
    /// pricier, or cheaper and not slower.
    /// </summary>
    public static bool ShouldHideMagistralExpressQuote(
        OrderTariffQuoteOption option,
        IEnumerable<OrderTariffQuoteOption> alternativeQuotes,
        decimal? chargeableWeightKg = null)
    {
        if (!option.IsMagistralExpress)
        {
            return false;
        }

        if (chargeableWeightKg is { } kg && kg > MagistralExpressAlwaysShowChargeableWeightKg)
        {
            return false;
        }

        // Other Magistral quotes and unpriced quotes are left out, so they cannot make this quote
        // look worse. With nothing left there is nothing to compare against, and the quote is
        // kept.
        var alternatives = alternativeQuotes.Where(q => !q.IsMagistralExpress && q.Cost > 0m).ToList();
        if (alternatives.Count == 0)
        {
            return false;
        }

        return !HasClearMagistralExpressAdvantage(option, alternatives);
    }

    /// <summary>
    /// Hides a priced warehouse express quote when some Posylochka quote to a pickup point (not to
    /// door, not to a postamat) has a positive price, is strictly cheaper and is no slower by
    /// IsDurationSameOrBetter. Example: express 700 in 3 days against Posylochka 450 in 3 days
    /// hides the express; Posylochka 450 in 4 days does not.
    /// </summary>
    public static bool ShouldHideDominatedExpressWarehouseQuote(
        OrderTariffQuoteOption option,
        IEnumerable<OrderTariffQuoteOption> alternativeQuotes)
    {
        if (!option.IsExpressToWarehouse || option.Cost <= 0m)
        {
            return false;
        }

        return alternativeQuotes.Any(q => q.IsPosylochka
            && !q.IsToDoor
            && !q.IsToPostamat
            && q.Cost > 0m
            && q.Cost < option.Cost
            && IsDurationSameOrBetter(q, option));
    }

    /// <summary>
    /// A missing duration on either side counts as same or better, so an unknown duration never
    /// prevents hiding by itself. Otherwise fewer or equal typical days win: 3 against 3 is true
    /// and 4 against 3 is false.
    /// </summary>
    public static bool IsDurationSameOrBetter(OrderTariffQuoteOption candidate, OrderTariffQuoteOption reference)
    {
        var candidateDays = candidate.TypicalDurationDays;
        var referenceDays = reference.TypicalDurationDays;
        if (candidateDays is null || referenceDays is null)
        {
            return true;
        }

        return candidateDays.Value <= referenceDays.Value;
    }

    /// <summary>
    /// isOtherwiseBlocked removes quotes from the comparison pool only, so a Posylochka quote that
    /// is blocked for another reason cannot be what hides an express quote. The express candidates
    /// themselves come from the full list.
    /// </summary>
    public static string GetDominatedExpressWarehouseHiddenBanner(
        IEnumerable<OrderTariffQuoteOption> allQuotes,
        Func<OrderTariffQuoteOption, bool>? isOtherwiseBlocked = null)
    {
        // Reuses the caller's collection when it is already an IList, so a lazy sequence is not
        // enumerated more than once.
        var list = allQuotes as IList<OrderTariffQuoteOption> ?? allQuotes.ToList();
        var visible = isOtherwiseBlocked is null
            ? list.ToList()
            : list.Where(q => !isOtherwiseBlocked(q)).ToList();
        var expressWarehouse = list.Where(q => q.IsExpressToWarehouse).ToList();
        if (expressWarehouse.Count == 0)
        {
            return string.Empty;
        }

        return expressWarehouse.Any(e => ShouldHideDominatedExpressWarehouseQuote(e, visible))
            ? DominatedExpressWarehouseHiddenBanner
            : string.Empty;
    }

    /// <summary>
    /// Compares against same-mode alternatives (door with door, pickup with pickup) when there are
    /// any, otherwise against all of them. It needs strictly fewer days at no higher price, or a
    /// strictly lower price with no more days. Unknown durations never make it slower, but never
    /// make it faster either. Example: 900 ₽ in 3 days against 1000 ₽/4 days and 1200 ₽/5 days
    /// gives minCost 1000 and bestDays 4, which is cheaper and not slower, so true.
    /// </summary>
    public static bool HasClearMagistralExpressAdvantage(
        OrderTariffQuoteOption magistral,
        IReadOnlyList<OrderTariffQuoteOption> alternatives)
    {
        // An empty list counts as a clear advantage. ShouldHideMagistralExpressQuote already
        // returns earlier when there are no alternatives.
        if (alternatives.Count == 0)
        {
            return true;
        }

        var sameMode = alternatives.Where(a => a.IsToDoor == magistral.IsToDoor).ToList();
        IReadOnlyList<OrderTariffQuoteOption> pool = sameMode.Count > 0 ? sameMode : alternatives;
        var minCost = pool.Min(q => q.Cost);
        var durations = pool
            .Where(q => q.TypicalDurationDays is not null)
            .Select(q => q.TypicalDurationDays!.Value)
            .ToList();
        // Null when no alternative has a typical duration; that leaves faster false and notSlower
        // true.
        int? bestDays = durations.Count > 0 ? durations.Min() : null;

        var cheaper = magistral.Cost < minCost;
        var notPricier = magistral.Cost <= minCost;
        var faster = magistral.TypicalDurationDays is { } days && bestDays is { } best && days < best;
        var notSlower = magistral.TypicalDurationDays is null
            || bestDays is null
            || magistral.TypicalDurationDays.Value <= bestDays.Value;
        return (faster && notPricier) || (cheaper && notSlower);
    }

    /// <summary>
    /// Shows the banner when any Magistral quote would be hidden against the priced alternatives
    /// that isOtherwiseBlocked does not remove. The chargeable weight is passed on, so a heavy
    /// parcel keeps the quote and gets no banner.
    /// </summary>
    public static string GetMagistralExpressHiddenBanner(
        IEnumerable<OrderTariffQuoteOption> allQuotes,
        Func<OrderTariffQuoteOption, bool>? isOtherwiseBlocked = null,
        decimal? chargeableWeightKg = null)
    {
        var list = allQuotes as IList<OrderTariffQuoteOption> ?? allQuotes.ToList();
        var magistral = list.Where(q => q.IsMagistralExpress).ToList();
        if (magistral.Count == 0)
        {
            return string.Empty;
        }

        // Left lazy; ShouldHideMagistralExpressQuote materialises it with ToList on each call,
        // which runs isOtherwiseBlocked again for every Magistral quote.
        var alternatives = list.Where(q => !q.IsMagistralExpress
            && q.Cost > 0m
            && (isOtherwiseBlocked is null || !isOtherwiseBlocked(q)));
        return magistral.Any(m => ShouldHideMagistralExpressQuote(m, alternatives, chargeableWeightKg))
            ? MagistralExpressHiddenBanner
            : string.Empty;
    }

    /// <summary>
    /// Any tariff other than Posylochka counts as compatible. Only a selected Posylochka is checked
    /// again against the current package.
    /// </summary>
    public static bool IsSelectedPosylochkaStillCompatible(
        CreateOrderTariffChoice selectedTariff,
        string? packagePresetCode,
        string? lengthCm,
        string? widthCm,
        string? heightCm,
        decimal? weightKg) =>
        selectedTariff != CreateOrderTariffChoice.Posylochka
        || IsPosylochkaCompatibleWithPackage(packagePresetCode, lengthCm, widthCm, heightCm, weightKg);

    /// <summary>
    /// Posylochka needs both sides to be private persons; a company on either side rules it out.
    /// </summary>
    public static bool IsPosylochkaAllowedForParties(bool senderIsPrivatePerson, bool receiverIsPrivatePerson) =>
        senderIsPrivatePerson && receiverIsPrivatePerson;

    /// <summary>
    /// The two document presets count as envelopes that never take Posylochka. Any other code, null
    /// included, does not.
    /// </summary>
    public static bool IsDocumentEnvelopePreset(string? packagePresetCode) =>
        packagePresetCode is "docs-a4" or "docs-box";

    /// <summary>
    /// Stops at the first dimension that fails, so callers should read the outputs only when the
    /// result is true.
    /// </summary>
    public static bool TryParsePackageDimensionsCm(
        string? lengthCm,
        string? widthCm,
        string? heightCm,
        out decimal length,
        out decimal width,
        out decimal height)
    {
        length = width = height = 0m;
        return TryParsePositiveDimension(lengthCm, out length)
            && TryParsePositiveDimension(widthCm, out width)
            && TryParsePositiveDimension(heightCm, out height);
    }

    /// <summary>
    /// Trims, turns a comma decimal mark into a dot and parses with invariant culture, so both
    /// "12,5" and "12.5" give 12.5. Empty, unparsable, zero and negative text return false.
    /// </summary>
    private static bool TryParsePositiveDimension(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return decimal.TryParse(
                text.Trim().Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out value)
            && value > 0m;
    }

    /// <summary>
    /// Checks in this order: document envelope preset, weight above PosylochkaMaxWeightKg, parsable
    /// positive dimensions, then at least one box from CreateOrderPosylochkaBoxes.FindFitting for
    /// those dimensions and weight. A null weight skips the limit check and is passed on as null.
    /// </summary>
    public static bool IsPosylochkaCompatibleWithPackage(
        string? packagePresetCode,
        string? lengthCm,
        string? widthCm,
        string? heightCm,
        decimal? weightKg = null)
    {
        if (IsDocumentEnvelopePreset(packagePresetCode))
        {
            return false;
        }

        if (weightKg is { } kg && kg > PosylochkaMaxWeightKg)
        {
            return false;
        }

        if (!TryParsePackageDimensionsCm(lengthCm, widthCm, heightCm, out var length, out var width, out var height))
        {
            return false;
        }

        return CreateOrderPosylochkaBoxes.FindFitting(length, width, height, weightKg).Count > 0;
    }

    /// <summary>
    /// A non-Posylochka quote is never hidden here. The party flags default to true, so callers
    /// that omit them check only the package.
    /// </summary>
    public static bool ShouldHidePosylochkaQuote(
        OrderTariffQuoteOption option,
        string? packagePresetCode,
        string? lengthCm,
        string? widthCm,
        string? heightCm,
        decimal? weightKg = null,
        bool senderIsPrivatePerson = true,
        bool receiverIsPrivatePerson = true) =>
        option.IsPosylochka
        && (!IsPosylochkaAllowedForParties(senderIsPrivatePerson, receiverIsPrivatePerson)
            || !IsPosylochkaCompatibleWithPackage(packagePresetCode, lengthCm, widthCm, heightCm, weightKg));

    /// <summary>
    /// Takes numeric dimensions, unlike the string-based checks above. A company on either side
    /// drops every Posylochka quote. If any dimension is 0 or below, Posylochka is kept unless the
    /// weight alone is over the limit, so a parcel that is not yet measured still sees it.
    /// </summary>
    public static IReadOnlyList<OrderTariffQuoteOption> FilterPosylochkaQuotes(
        IReadOnlyList<OrderTariffQuoteOption> quotes,
        string? packagePresetCode,
        decimal lengthCm,
        decimal widthCm,
        decimal heightCm,
        decimal weightKg,
        bool senderIsPrivatePerson = true,
        bool receiverIsPrivatePerson = true)
    {
        if (!IsPosylochkaAllowedForParties(senderIsPrivatePerson, receiverIsPrivatePerson))
        {
            return quotes.Where(q => !q.IsPosylochka).ToList();
        }

        if (lengthCm <= 0m || widthCm <= 0m || heightCm <= 0m)
        {
            // Without dimensions only the weight limit applies, and when it passes the caller's
            // own list instance is returned, not a copy.
            return weightKg > PosylochkaMaxWeightKg
                ? quotes.Where(q => !q.IsPosylochka).ToList()
                : quotes;
        }

        // The dimensions are turned back into invariant strings so ShouldHidePosylochkaQuote can
        // reuse the string parsing path. Invariant formatting uses a dot and no grouping, so the
        // round trip gives back the same numbers.
        var lengthText = lengthCm.ToString(CultureInfo.InvariantCulture);
        var widthText = widthCm.ToString(CultureInfo.InvariantCulture);
        var heightText = heightCm.ToString(CultureInfo.InvariantCulture);
        return quotes
            .Where(q => !ShouldHidePosylochkaQuote(
                q,
                packagePresetCode,
                lengthText,
                widthText,
                heightText,
                weightKg,
                senderIsPrivatePerson,
                receiverIsPrivatePerson))
            .ToList();
    }

    /// <summary>
    /// Explains why Posylochka is hidden or which boxes fit, and returns at the first matching
    /// case. The order is: parties, document preset, weight limit, dimensions present, fit by size,
    /// fit by size and weight, then two advisory cases for XL only and flat parcels.
    /// </summary>
    public static string GetPosylochkaFitBanner(
        string? packagePresetCode,
        string? lengthCm,
        string? widthCm,
        string? heightCm,
        decimal? weightKg = null,
        bool senderIsPrivatePerson = true,
        bool receiverIsPrivatePerson = true)
    {
        if (!IsPosylochkaAllowedForParties(senderIsPrivatePerson, receiverIsPrivatePerson))
        {
            return "«Посылочка» — только от человека к человеку (не от компании и не на компанию). Сейчас отправитель или получатель — не частное лицо, тариф спрятан.";
        }

        if (IsDocumentEnvelopePreset(packagePresetCode))
        {
            // Uses the preset title when CreateOrderPackageSizePresets knows the code, otherwise a
            // generic word for documents.
            return (CreateOrderPackageSizePresets.FindByCode(packagePresetCode)?.Title ?? "Документы")
                + ": «Посылочка» не подходит (нужна одна из коробок XS–XL). Предложите обычную доставку до пункта выдачи или до двери.";
        }

        if (weightKg is { } overWeight && overWeight > PosylochkaMaxWeightKg)
        {
            return $"Вес ~{overWeight:0.##} кг больше лимита «Посылочки» ({PosylochkaMaxWeightKg:0} кг) — тариф спрятан.";
        }

        if (!TryParsePackageDimensionsCm(lengthCm, widthCm, heightCm, out var length, out var width, out var height))
        {
            return "«Посылочка» пока спрятана: укажите длину, ширину и высоту (или нажмите готовый размер) — проверим, влезает ли в коробки XS–XL.";
        }

        // The fit is computed both by size alone and by size with weight, so the message can tell
        // a parcel that is too big from one that fits by size but is too heavy for those boxes.
        var fittingBySize = CreateOrderPosylochkaBoxes.FindFitting(length, width, height, null);
        var fitting = CreateOrderPosylochkaBoxes.FindFitting(length, width, height, weightKg);
        if (fittingBySize.Count == 0)
        {
            return "Размер " + FormatDims(length, width, height) + " не влезает ни в одну коробку «Посылочки» (XS–XL) — тариф спрятан.";
        }

        // Lists each box that fits by size as code≤limit in kg, then states the weight that
        // exceeds those limits.
        if (fitting.Count == 0 && weightKg is { } kg)
        {
            var bySize = string.Join(", ", fittingBySize.Select(b => $"{b.Code}≤{b.MaxWeightKg:0.##}кг"));
            return $"Размер {FormatDims(length, width, height)} влезает в {bySize}, но вес ~{kg:0.##} кг больше лимита этих коробок — «Посылочка» спрятана.";
        }

        // Advisory only: XL as the single fitting box is still reported as a fit, with a note
        // steering thin documents to normal delivery.
        if (fitting.Count == 1 && fitting[0].Code == "XL")
        {
            return $"Размер {FormatDims(length, width, height)}: из коробок «Посылочки» подходит только XL (60×35×30, до {fitting[0].MaxWeightKg:0} кг). " +
                   "Для тонких документов обычно лучше обычная доставка, не «Посылочка».";
        }

        // A flat parcel, with its smallest side 3 cm or less, that fits only L or XL gets the same
        // advice, listing the fitting codes joined by "/".
        if (fitting.All(b => b.Code is "L" or "XL")
            && Math.Min(Math.Min(length, width), height) <= 3m)
        {
            return $"Размер {FormatDims(length, width, height)}: плоская посылка — из «Посылочки» только крупные {string.Join("/", fitting.Select(b => b.Code))} " +
                   "(L 31×25×38 / XL 60×35×30). Обычный конверт А4 в маленькие коробки не влезет; для документов лучше обычная доставка.";
        }

        // The normal case lists every fitting box as code≤limit in kg, comma-separated.
        var boxes = string.Join(", ", fitting.Select(b => $"{b.Code}≤{b.MaxWeightKg:0.##}кг"));
        return $"Размер {FormatDims(length, width, height)} подходит под коробки «Посылочки»: {boxes}.";
    }

    /// <summary>
    /// Uses 0.## in the current culture, so 12.50 prints as 12.5 and 30.00 as 30.
    /// </summary>
    private static string FormatDims(decimal length, decimal width, decimal height) =>
        $"{length:0.##}×{width:0.##}×{height:0.##} см";

    /// <summary>
    /// Any phase not listed falls back to a generic new-shipment title.
    /// </summary>
    public static string GetTitle(CreateOrderPhase phase) => phase switch
    {
        CreateOrderPhase.ChooseScenario => "С чего начинаем",
        CreateOrderPhase.QualifySender => "Кто отправляет",
        CreateOrderPhase.BlockedHasContract => "Есть договор с СДЭК",
        CreateOrderPhase.BusinessLead => "Бизнес / ИП",
        CreateOrderPhase.SafetyRefuse => "Что к отправке",
        CreateOrderPhase.SafetyRestrictions => "Батареи и еда",
        CreateOrderPhase.MeasureEstimate => "Вес и размер",
        CreateOrderPhase.DestinationCity => "Куда едет",
        CreateOrderPhase.TariffOffer => "Как доставить и сколько стоит",
        CreateOrderPhase.PackagingCalc => "Упаковка",
        CreateOrderPhase.ConfirmMeasuresInsurance => "Размер и страховка",
        CreateOrderPhase.Upsell => "Доп. услуги",
        CreateOrderPhase.SenderByPhone => "Кто отдаёт посылку",
        CreateOrderPhase.ReceiverByPhone => "Кто получает",
        CreateOrderPhase.FinalizeSummary => "Проверка и создание",
        _ => "Новая отправка",
    };

    /// <summary>
    /// Any phase not listed gets an empty instruction.
    /// </summary>
    public static string GetInstruction(CreateOrderPhase phase) => phase switch
    {
        CreateOrderPhase.ChooseScenario =>
            "Спросите телефон — под полем есть, что ответить, если человек удивится. Потом выберите: отправляет сейчас у стойки или пока только узнаёт цену. В обоих случаях старайтесь довести до отправки.",
        CreateOrderPhase.QualifySender =>
            "Кто отдаёт посылку? Здесь оформляем только обычных людей (не компании и не по договору).",
        CreateOrderPhase.BlockedHasContract =>
            "У клиента уже есть договор с СДЭК — оформите в полной программе на компьютере или передайте закреплённому менеджеру.",
        CreateOrderPhase.BusinessLead =>
            "Предложите корпоративные тарифы и передайте заявку менеджеру. Разово без договора — можно как частное лицо.",
        CreateOrderPhase.SafetyRefuse => "Спросите, что к отправке, и запишите в поле (или выберите чип). Затем проверьте, что в посылке нет запрещённого: скоропорта и опасного груза.",
        CreateOrderPhase.SafetyRestrictions => "Если есть повербанк или батарея — цена будет выше (услуга «Опасный груз»). Еда не в заводской упаковке — только по земле, не самолётом.",
        CreateOrderPhase.MeasureEstimate => "Взвесьте и измерьте посылку (с запасом на коробку). Дальше — город, куда едет, затем способ доставки и цена.",
        CreateOrderPhase.DestinationCity => "Уточните город получателя. Какой именно пункт выдачи или адрес — в конце. Следующий шаг — подобрать удобный способ доставки.",
        CreateOrderPhase.TariffOffer => "Выберите тариф слева и отметьте 3 пункта в центре (что предложили клиенту) — иначе «Далее» не включится.",
        CreateOrderPhase.PackagingCalc => "Упакуйте посылку: предложите фирменную коробку СДЭК и отметьте доп. упаковку (плёнка, короб и т.п.). Вес, размер и страховку — на следующем шаге.",
        CreateOrderPhase.ConfirmMeasuresInsurance => "Подтвердите вес и размер после упаковки. Если страховка обязательна — озвучьте сбор и на сколько застраховано, предложите увеличить. Галочку ставьте только после разговора с отправителем. Для «Посылочки» размер здесь не меняем — только подтверждение или возврат к измерению.",
        CreateOrderPhase.Upsell => "SMS, подпись/фото, опись — предложите по ситуации.",
        CreateOrderPhase.SenderByPhone => "Найдите, кто отдаёт посылку: телефон → «Найти» → выберите из списка. Без выбора из базы заказ не создастся. Если человека ещё нет в СДЭК — пока оформите в полной программе или завершите без отправки.",
        CreateOrderPhase.ReceiverByPhone => "Найдите получателя по телефону. Если нет в базе — достаточно телефона и ФИО.",
        CreateOrderPhase.FinalizeSummary => "Справа — сумма. «До двери» — адрес получателя; до пункта выдачи / «Посылочка» — какой офис. Проверьте вложение, контакт отправителя и нажмите «Создать заказ».",
        _ => string.Empty,
    };

    /// <summary>
    /// Only the ten phases from SafetyRefuse to FinalizeSummary are numbered. The entry phases
    /// (scenario, sender qualification, contract block, business lead) and Upsell return null, so
    /// they show no progress.
    /// </summary>
    public static int? GetLinearStepNumber(CreateOrderPhase phase) => phase switch
    {
        CreateOrderPhase.SafetyRefuse => 1,
        CreateOrderPhase.SafetyRestrictions => 2,
        CreateOrderPhase.MeasureEstimate => 3,
        CreateOrderPhase.DestinationCity => 4,
        CreateOrderPhase.TariffOffer => 5,
        CreateOrderPhase.PackagingCalc => 6,
        CreateOrderPhase.ConfirmMeasuresInsurance => 7,
        CreateOrderPhase.SenderByPhone => 8,
        CreateOrderPhase.ReceiverByPhone => 9,
        CreateOrderPhase.FinalizeSummary => LinearStepCount,
        _ => null,
    };

    /// <summary>
    /// Example: TariffOffer gives "Шаг 5 из 10", and an unnumbered phase gives null.
    /// </summary>
    public static string? GetLinearProgress(CreateOrderPhase phase)
    {
        var n = GetLinearStepNumber(phase);
        return n is null ? null : $"Шаг {n} из {LinearStepCount}";
    }

    /// <summary>
    /// The forward chain runs from ConfirmMeasuresInsurance straight to SenderByPhone, so Upsell is
    /// not on it; Upsell itself leads to SenderByPhone. FinalizeSummary and the entry phases return
    /// null.
    /// </summary>
    public static CreateOrderPhase? GetNextLinearPhase(CreateOrderPhase phase) => phase switch
    {
        CreateOrderPhase.SafetyRefuse => CreateOrderPhase.SafetyRestrictions,
        CreateOrderPhase.SafetyRestrictions => CreateOrderPhase.MeasureEstimate,
        CreateOrderPhase.MeasureEstimate => CreateOrderPhase.DestinationCity,
        CreateOrderPhase.DestinationCity => CreateOrderPhase.TariffOffer,
        CreateOrderPhase.TariffOffer => CreateOrderPhase.PackagingCalc,
        CreateOrderPhase.PackagingCalc => CreateOrderPhase.ConfirmMeasuresInsurance,
        CreateOrderPhase.ConfirmMeasuresInsurance => CreateOrderPhase.SenderByPhone,
        CreateOrderPhase.SenderByPhone => CreateOrderPhase.ReceiverByPhone,
        CreateOrderPhase.ReceiverByPhone => CreateOrderPhase.FinalizeSummary,
        CreateOrderPhase.Upsell => CreateOrderPhase.SenderByPhone,
        _ => null,
    };

    /// <summary>
    /// Mirrors GetNextLinearPhase, with Upsell stepping back to ConfirmMeasuresInsurance.
    /// SafetyRefuse, the first numbered step, has no previous phase.
    /// </summary>
    public static CreateOrderPhase? GetPreviousLinearPhase(CreateOrderPhase phase) => phase switch
    {
        CreateOrderPhase.SafetyRestrictions => CreateOrderPhase.SafetyRefuse,
        CreateOrderPhase.MeasureEstimate => CreateOrderPhase.SafetyRestrictions,
        CreateOrderPhase.DestinationCity => CreateOrderPhase.MeasureEstimate,
        CreateOrderPhase.TariffOffer => CreateOrderPhase.DestinationCity,
        CreateOrderPhase.PackagingCalc => CreateOrderPhase.TariffOffer,
        CreateOrderPhase.ConfirmMeasuresInsurance => CreateOrderPhase.PackagingCalc,
        CreateOrderPhase.SenderByPhone => CreateOrderPhase.ConfirmMeasuresInsurance,
        CreateOrderPhase.ReceiverByPhone => CreateOrderPhase.SenderByPhone,
        CreateOrderPhase.Upsell => CreateOrderPhase.ConfirmMeasuresInsurance,
        CreateOrderPhase.FinalizeSummary => CreateOrderPhase.ReceiverByPhone,
        _ => null,
    };

    /// <summary>
    /// Unknown outcomes show a dash.
    /// </summary>
    public static string GetOutcomeTitle(CreateOrderWizardOutcome outcome) => outcome switch
    {
        CreateOrderWizardOutcome.CreateOrder => "Создать заказ",
        CreateOrderWizardOutcome.RefuseCarriage => "Отказ в перевозке",
        CreateOrderWizardOutcome.RedirectToEk5OrManager => "Передать менеджеру / в полную программу СДЭК",
        CreateOrderWizardOutcome.BusinessLeadDone => "Заявка передана",
        CreateOrderWizardOutcome.ConsultationDone => "Завершить без отправки",
        _ => "—",
    };

    public static string GetScenarioTitle(CreateOrderScenarioKind scenario) => scenario switch
    {
        CreateOrderScenarioKind.Order => "Отправка",
        CreateOrderScenarioKind.Consultation => "Только спросили цену",
        _ => "—",
    };

    /// <summary>
    /// Only the two door tariffs count; None and both pickup tariffs do not.
    /// </summary>
    public static bool IsDoorDelivery(CreateOrderTariffChoice tariff) =>
        tariff is CreateOrderTariffChoice.ExpressToDoor or CreateOrderTariffChoice.EconomyToDoor;

    /// <summary>
    /// Posylochka is grouped with the pickup point because it is delivered to a pickup office.
    /// </summary>
    public static bool IsPickupOfficeDelivery(CreateOrderTariffChoice tariff) =>
        tariff is CreateOrderTariffChoice.ToPickupPoint or CreateOrderTariffChoice.Posylochka;

    /// <summary>
    /// Готова ли точка доставки на финальном шаге: для «до двери» нужен адрес,
    /// для пункта выдачи — UUID, код или название офиса.
    /// </summary>
    public static bool IsFinalizeDeliveryPointReady(
        CreateOrderTariffChoice tariff,
        bool? quoteIsToDoor,
        string? doorAddress,
        string? pickupOfficeCode,
        string? pickupOfficeName,
        string? pickupOfficeUuid = null)
    {
        // An explicit quote flag wins over the tariff; the tariff decides only when the flag is
        // null.
        var effectiveIsDoor = quoteIsToDoor ?? IsDoorDelivery(tariff);
        if (effectiveIsDoor)
        {
            return !string.IsNullOrWhiteSpace(doorAddress);
        }

        // Any one of UUID, code or name is enough to identify the office.
        var hasOffice = !string.IsNullOrWhiteSpace(pickupOfficeUuid)
            || !string.IsNullOrWhiteSpace(pickupOfficeCode)
            || !string.IsNullOrWhiteSpace(pickupOfficeName);
        // A pickup tariff, or a quote explicitly marked not to door, needs an office.
        if (IsPickupOfficeDelivery(tariff) || quoteIsToDoor == false)
        {
            return hasOffice;
        }

        // The remaining case is tariff None or an unknown tariff with no quote flag, where either
        // an address or an office is accepted.
        return !string.IsNullOrWhiteSpace(doorAddress) || hasOffice;
    }

    /// <summary>
    /// Needs a non-blank name and a phone that passes HasUsablePhone.
    /// </summary>
    public static bool HasMinimalClientContact(string? name, string? phone) =>
        !string.IsNullOrWhiteSpace(name) && HasUsablePhone(phone);

    /// <summary>
    /// Rejects blank text and, after trimming, the bare generic word «вещи» in any letter case, so
    /// a vague description does not count.
    /// </summary>
    public static bool HasPackageDescription(string? description) =>
        !string.IsNullOrWhiteSpace(description)
        && !string.Equals(description.Trim(), "вещи", StringComparison.OrdinalIgnoreCase);

    public static string NormalizePackageDescription(string? description) =>
        string.IsNullOrWhiteSpace(description) ? string.Empty : description.Trim();

    /// <summary>
    /// The party card name wins when it is not blank. Otherwise the counter contact name is used,
    /// trimmed, with null becoming empty.
    /// </summary>
    public static string ResolveSenderContactName(string? partyFullName, string? clientContactName) =>
        string.IsNullOrWhiteSpace(partyFullName)
            ? (clientContactName ?? string.Empty).Trim()
            : partyFullName.Trim();

    /// <summary>
    /// The party phone wins only if it has enough digits. Otherwise the client phone is returned
    /// trimmed even when it is too short itself, which NeedsFinishContactPhone then reports.
    /// </summary>
    public static string ResolveSenderContactPhone(string? partyPhone, string? clientPhone) =>
        HasUsablePhone(partyPhone)
            ? partyPhone!.Trim()
            : (clientPhone ?? string.Empty).Trim();

    /// <summary>
    /// A phone needs at least RussianPhoneInput.MaxNationalDigits (10) digits after
    /// stripping punctuation. For example, "+7 (912) 345-67-89" gives 11 digits and passes, and
    /// "345-67-89" gives 7 and fails.
    /// </summary>
    public static bool HasUsablePhone(string? phone) =>
        ExtractPhoneDigits(phone).Length >= RussianPhoneInput.MaxNationalDigits;

    /// <summary>
    /// Keeps only digit characters, so "+7 (912) 345-67-89" becomes "79123456789". char.IsDigit
    /// also accepts non-ASCII decimal digits.
    /// </summary>
    public static string ExtractPhoneDigits(string? phone) =>
        string.IsNullOrWhiteSpace(phone)
            ? string.Empty
            : new string(phone.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Requires a usable phone and a party chosen from the search results.
    /// </summary>
    public static bool IsSenderPartyReady(string? phone, string? fullName, string? passportSeries, string? passportNumber, bool resolvedFromSearch) =>
        HasUsablePhone(phone) && resolvedFromSearch;

    /// <summary>
    /// A receiver needs a usable phone plus either a search match or a typed full name.
    /// </summary>
    public static bool IsReceiverPartyReady(string? phone, string? fullName, bool resolvedFromSearch) =>
        HasUsablePhone(phone) && (resolvedFromSearch || !string.IsNullOrWhiteSpace(fullName));

    /// <summary>
    /// Чек-лист: получатель для создания заказа — телефон, найден в ЭК5 и есть
    /// <c>contragentId</c>.
    /// <see cref="IsReceiverPartyReady"/> оставлен для обратной совместимости (поиск/подсказки).
    /// </summary>
    public static bool IsReceiverPartyReadyForCreate(string? phone, bool resolvedFromSearch, string? contragentId) =>
        HasUsablePhone(phone) && resolvedFromSearch && !string.IsNullOrWhiteSpace(contragentId);

    /// <summary>
    /// Чек-лист и создание: отправитель — телефон, найден в ЭК5 и есть <c>contragentId</c>.
    /// </summary>
    public static bool IsSenderPartyReadyForCreate(string? phone, bool resolvedFromSearch, string? contragentId) =>
        HasUsablePhone(phone) && resolvedFromSearch && !string.IsNullOrWhiteSpace(contragentId);

    public static string GetTariffTitle(CreateOrderTariffChoice tariff) => tariff switch
    {
        CreateOrderTariffChoice.ExpressToDoor => "Экспресс до двери",
        CreateOrderTariffChoice.EconomyToDoor => "Эконом до двери",
        CreateOrderTariffChoice.ToPickupPoint => "До пункта выдачи",
        CreateOrderTariffChoice.Posylochka => "Посылочка",
        _ => "—",
    };

    /// <summary>
    /// The Posylochka hint prints PosylochkaMaxWeightKg with format 0.
    /// </summary>
    public static string GetTariffHint(CreateOrderTariffChoice tariff) => tariff switch
    {
        CreateOrderTariffChoice.ExpressToDoor => "Быстро + курьер до двери. Часто самолётом.",
        CreateOrderTariffChoice.EconomyToDoor => "Дольше + курьер до двери. Обычно по земле.",
        CreateOrderTariffChoice.ToPickupPoint => "До пункта выдачи — клиент сам заберёт, как на WB. Предлагайте после «до двери».",
        CreateOrderTariffChoice.Posylochka => $"До пункта выдачи в готовой коробке СДЭК. До {PosylochkaMaxWeightKg:0} кг. Только от человека к человеку.",
        _ => string.Empty,
    };

    /// <summary>
    /// Posylochka is checked first, so a Posylochka quote keeps that class even if it is to door.
    /// Door quotes are split into express and economy by keywords in the name. Every other quote,
    /// postamat ones included, becomes ToPickupPoint.
    /// </summary>
    public static CreateOrderTariffChoice ClassifyTariff(OrderTariffQuoteOption option)
    {
        if (option.IsPosylochka)
        {
            return CreateOrderTariffChoice.Posylochka;
        }

        if (option.IsToDoor)
        {
            return LooksLikeExpress(option)
                ? CreateOrderTariffChoice.ExpressToDoor
                : CreateOrderTariffChoice.EconomyToDoor;
        }

        return CreateOrderTariffChoice.ToPickupPoint;
    }

    /// <summary>
    /// The pickup filter uses IsToDoor directly, so it also shows Posylochka and postamat quotes.
    /// An unknown filter shows everything.
    /// </summary>
    public static bool MatchesTariffListFilter(OrderTariffQuoteOption option, CreateOrderTariffListFilter filter) =>
        filter switch
        {
            CreateOrderTariffListFilter.All => true,
            CreateOrderTariffListFilter.ExpressToDoor => ClassifyTariff(option) == CreateOrderTariffChoice.ExpressToDoor,
            CreateOrderTariffListFilter.EconomyToDoor => ClassifyTariff(option) == CreateOrderTariffChoice.EconomyToDoor,
            CreateOrderTariffListFilter.ToPickupPoint => !option.IsToDoor,
            _ => true,
        };

    public static string GetTariffListFilterTitle(CreateOrderTariffListFilter filter) => filter switch
    {
        CreateOrderTariffListFilter.All => "Все",
        CreateOrderTariffListFilter.ExpressToDoor => "Экспресс до двери",
        CreateOrderTariffListFilter.EconomyToDoor => "Эконом до двери",
        CreateOrderTariffListFilter.ToPickupPoint => "До пункта выдачи",
        _ => "—",
    };

    /// <summary>
    /// Case-insensitive substring match on the Russian and English words for express and a Russian
    /// stem meaning very fast. A door quote whose name has none of them is classed as economy.
    /// </summary>
    private static bool LooksLikeExpress(OrderTariffQuoteOption option) =>
        option.Name.Contains("экспресс", StringComparison.OrdinalIgnoreCase)
        || option.Name.Contains("express", StringComparison.OrdinalIgnoreCase)
        || option.Name.Contains("сверхбыстр", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Serves as a fallback guess for quotes without a TransportType; only ExpressToDoor is assumed
    /// to fly.
    /// </summary>
    public static bool TariffLikelyUsesAir(CreateOrderTariffChoice tariff) =>
        tariff == CreateOrderTariffChoice.ExpressToDoor;

    /// <summary>
    /// When air is not blocked, no quote is blocked. Otherwise a quote with a TransportType is
    /// blocked exactly when IsAir. Without one, a Magistral express quote is let through, and any
    /// other quote falls back to TariffLikelyUsesAir on its tariff class.
    /// </summary>
    public static bool IsQuoteBlockedByAirRestriction(
        OrderTariffQuoteOption option,
        CreateOrderDangerousGoodsChoice dangerousGoods,
        bool unpackagedFood)
    {
        if (!BlocksAirTransport(dangerousGoods, unpackagedFood))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(option.TransportType))
        {
            return option.IsAir;
        }

        if (option.IsMagistralExpress)
        {
            return false;
        }

        return TariffLikelyUsesAir(ClassifyTariff(option));
    }

    /// <summary>
    /// Air wins when its fastest known duration is strictly shorter than the fastest known
    /// land duration in <paramref name="quotes"/>. Only applies when air is not restricted.
    /// </summary>
    public static TariffAirSpeedAdvantage? TryGetAirSpeedAdvantage(
        IEnumerable<OrderTariffQuoteOption> quotes,
        CreateOrderDangerousGoodsChoice dangerousGoods,
        bool unpackagedFood)
    {
        // No advantage is reported while air is blocked, so the banner never promotes an option
        // that cannot be used.
        if (BlocksAirTransport(dangerousGoods, unpackagedFood))
        {
            return null;
        }

        // Quotes without typical days are left out on both sides; if either side is then empty,
        // there is nothing to compare.
        var list = quotes as IList<OrderTariffQuoteOption> ?? quotes.ToList();
        var air = list
            .Where(q => q.IsAir)
            .Where(q => q.TypicalDurationDays is not null)
            .ToList();
        var land = list
            .Where(q => q.IsLand)
            .Where(q => q.TypicalDurationDays is not null)
            .ToList();
        if (air.Count == 0 || land.Count == 0)
        {
            return null;
        }

        // MinBy takes the first quote among equals. Example: fastest air 2 days and fastest land 5
        // days give DaysSaved 3; equal days return null.
        var fastestAir = air.MinBy(q => q.TypicalDurationDays!.Value)!;
        var fastestLand = land.MinBy(q => q.TypicalDurationDays!.Value)!;
        var airDays = fastestAir.TypicalDurationDays!.Value;
        var landDays = fastestLand.TypicalDurationDays!.Value;
        if (airDays >= landDays)
        {
            return null;
        }

        return new TariffAirSpeedAdvantage(
            BestAirDays: airDays,
            BestLandDays: landDays,
            DaysSaved: landDays - airDays,
            BestAirDurationLabel: FormatDurationForAdvantage(fastestAir),
            BestLandDurationLabel: FormatDurationForAdvantage(fastestLand),
            SampleAirTariffName: fastestAir.Name);
    }

    /// <summary>
    /// Returns new quote objects rather than changing the given ones. Each air quote faster than
    /// the best land duration gets a note with its own days saved. Any other quote that carries an
    /// old note gets a copy with the note cleared. Quotes without a note come back as the same
    /// instances.
    /// </summary>
    public static IReadOnlyList<OrderTariffQuoteOption> AnnotateAirSpeedNotes(
        IEnumerable<OrderTariffQuoteOption> quotes,
        TariffAirSpeedAdvantage? advantage)
    {
        var list = quotes as IList<OrderTariffQuoteOption> ?? quotes.ToList();
        if (advantage is null)
        {
            // With no advantage the quotes are returned as they are, old notes included. A new
            // list is built only when the input is not already read-only.
            return list as IReadOnlyList<OrderTariffQuoteOption> ?? list.ToList();
        }

        return list.Select(q =>
        {
            if (q.IsAir
                && q.TypicalDurationDays is { } d
                && d < advantage.BestLandDays)
            {
                // Saved days use this quote's own duration: best land 5 and this air quote 3 gives
                // 2, so slower air quotes get smaller numbers.
                var saved = advantage.BestLandDays - d;
                var note = saved == 1
                    ? "быстрее по земле на 1 дн."
                    : $"быстрее по земле на {saved} дн.";
                return CloneQuote(q, note);
            }

            return q.ManagerSpeedNote is not null ? CloneQuote(q, null) : q;
        }).ToList();
    }

    /// <summary>
    /// Copies only the listed properties; any settable property left out of this list would take
    /// its default value in the copy.
    /// </summary>
    private static OrderTariffQuoteOption CloneQuote(OrderTariffQuoteOption q, string? managerSpeedNote) =>
        new()
        {
            Code = q.Code,
            Name = q.Name,
            ModeCode = q.ModeCode,
            ModeName = q.ModeName,
            GeneralServiceId = q.GeneralServiceId,
            Cost = q.Cost,
            DurationMin = q.DurationMin,
            DurationMax = q.DurationMax,
            TransportType = q.TransportType,
            CalcMode = q.CalcMode,
            ManagerSpeedNote = managerSpeedNote,
        };

    /// <summary>
    /// Example: air "2 дн." against land "5 дн." with DaysSaved 3 ends in "(−3 дн.)".
    /// </summary>
    public static string FormatAirSpeedAdvantageBanner(TariffAirSpeedAdvantage advantage) =>
        $"Самолётом быстрее: {advantage.BestAirDurationLabel} vs по земле {advantage.BestLandDurationLabel} (−{advantage.DaysSaved} дн.) — скажите клиенту срок.";

    /// <summary>
    /// Подсказка для разговора из сохранённых вариантов. Пуста, если вариантов нет.
    /// </summary>
    public static TariffManagerOfferScript? TryBuildManagerOfferScript(
        IEnumerable<OrderTariffQuoteOption> quotes,
        decimal? estimatedWeightKg = null,
        IReadOnlyDictionary<string, decimal>? speakCostsByOfferKey = null)
    {
        // Only quotes with a positive cost take part, so a list of unpriced quotes also gives
        // null.
        var list = quotes.Where(q => q.Cost > 0).ToList();
        if (list.Count == 0)
        {
            return null;
        }

        // A Posylochka-only set gets its own short script. Speak is a local function, so it can be
        // used here before its declaration.
        if (IsOnlyPosylochkaAvailable(list))
        {
            return BuildPosylochkaOnlyOfferScript(list, Speak);
        }

        // Spoken cost is the positive override stored under TariffOfferKey for this quote,
        // otherwise the quote's own cost. The range, the ordering and every line's price therefore
        // use the figure the operator says aloud.
        decimal Speak(OrderTariffQuoteOption q)
            => speakCostsByOfferKey is not null
               && speakCostsByOfferKey.TryGetValue(TariffOfferKey(q), out var spokenCost)
               && spokenCost > 0m
                   ? spokenCost
                   : q.Cost;

        // Example: spoken costs 600, 900 and 1500 give "от 600 ₽ до 1500 ₽"; if all are equal, a
        // single price is shown.
        var minCost = list.Min(Speak);
        var maxCost = list.Max(Speak);
        var rangeLine = minCost == maxCost
            ? $"Цены для клиента: {FormatMoney(minCost)}"
            : $"Цены для клиента: от {FormatMoney(minCost)} до {FormatMoney(maxCost)}";
        // Despite its name, this can be a pickup quote when no door option exists; see
        // PickFastestPreferredDoor.
        var fastestDoor = PickFastestPreferredDoor(list);

        var doorOptions = list.Where(q => q.IsToDoor).ToList();
        var bestDoorBySpeakThenDuration = doorOptions.Count > 0 ? PickBestDoorBySpeakThenDuration(doorOptions, Speak) : null;
        // При равном сроке у нескольких «до двери» берём дешевле.
        var allEquallyFast = AllSameTypicalDuration(list);
        // Heavy means an estimate of at least 5 kg; a null estimate is never heavy.
        var isHeavy = estimatedWeightKg is { } w && w >= HeavyCarryWeightKg;
        var pitch = BuildManagerPitchLine(hasDoor: doorOptions.Count > 0, isHeavy, estimatedWeightKg, allEquallyFast);

        string topLine;
        string convenientLine;
        // First branch: all durations are equal, so the best door quote by spoken price is offered
        // first and no second line is needed.
        if (allEquallyFast && bestDoorBySpeakThenDuration is not null)
        {
            topLine = FormatManagerOfferLine(
                isHeavy
                    ? "① Предложите первым (самый удобный, до двери — не тащить самому)"
                    : "① Предложите первым (самый удобный, до двери)",
                bestDoorBySpeakThenDuration,
                Speak(bestDoorBySpeakThenDuration));
            convenientLine = string.Empty;
        }
        else if (bestDoorBySpeakThenDuration is not null && SameTariffOffer(fastestDoor, bestDoorBySpeakThenDuration))
        {
            // Second branch: the fastest quote is also the best door choice, so one line covers
            // both speed and convenience.
            topLine = FormatManagerOfferLine(
                isHeavy
                    ? "① Предложите первым (самый быстрый и удобный, до двери — не тащить самому)"
                    : "① Предложите первым (самый быстрый и удобный, до двери)",
                fastestDoor,
                Speak(fastestDoor));
            convenientLine = string.Empty;
        }
        else
        {
            // Third branch: the two picks differ, or there is no door option. Example: two door
            // quotes at 3 days with raw costs 1000 and 1100 but spoken costs 1200 and 1100. The
            // fastest pick is the 1000 one (raw cost breaks the tie) and the best door is the 1100
            // one, so both lines appear.
            var doorForTop = fastestDoor.IsToDoor;
            topLine = FormatManagerOfferLine(
                doorForTop
                    ? (isHeavy ? "① Самый быстрый (до двери — не тащить самому)" : "① Самый быстрый (до двери)")
                    : "① Самый быстрый до пункта выдачи",
                fastestDoor,
                Speak(fastestDoor));
            // With no door option, the convenient line says so, unless the top quote is itself to
            // door.
            convenientLine = bestDoorBySpeakThenDuration is null
                ? doorForTop
                    ? string.Empty
                    : "Удобнее «до двери» на этом направлении нет — предложите самый быстрый до пункта выдачи."
                : FormatManagerOfferLine(
                    isHeavy ? "① или самый удобный (до двери — не тащить самому)" : "① или самый удобный (до двери)",
                    bestDoorBySpeakThenDuration,
                    Speak(bestDoorBySpeakThenDuration));
        }

        // The quote actually pitched first, kept so the cheapest option is not repeated as a
        // separate line.
        var pitchedQuote = allEquallyFast && bestDoorBySpeakThenDuration is not null
            ? bestDoorBySpeakThenDuration
            : fastestDoor;
        // Cheapest by spoken price, with ties broken by fewer days and unknown durations last.
        var cheapestQuote = list
            .OrderBy(Speak)
            .ThenBy(q => q.TypicalDurationDays ?? int.MaxValue)
            .First();
        // The lowest-price line is dropped when the cheapest quote is already pitched, or is the
        // convenient door quote outside the first branch. Example: door 1500 ₽ in 2 days, door 900
        // ₽ in 4 days and pickup 600 ₽ in 3 days. The 2-day door is pitched and the 600 ₽ pickup
        // appears in the second line.
        var lowestPriceLine = SameTariffOffer(cheapestQuote, pitchedQuote)
            || (bestDoorBySpeakThenDuration is not null && !allEquallyFast && SameTariffOffer(cheapestQuote, bestDoorBySpeakThenDuration))
            ? string.Empty
            : FormatManagerOfferLine("② Только если отправитель сам настаивает на наименьшей цене", cheapestQuote, Speak(cheapestQuote));

        return new TariffManagerOfferScript(pitch, rangeLine, topLine, convenientLine, lowestPriceLine);
    }

    /// <summary>
    /// The range uses singular wording for a single price. The one offer line is the cheapest
    /// Posylochka by spoken price, then fewer days, and the convenient and lowest-price lines stay
    /// empty.
    /// </summary>
    private static TariffManagerOfferScript BuildPosylochkaOnlyOfferScript(
        IReadOnlyList<OrderTariffQuoteOption> list,
        Func<OrderTariffQuoteOption, decimal> speak)
    {
        var minCost = list.Min(speak);
        var maxCost = list.Max(speak);
        var rangeLine = minCost == maxCost
            ? $"Цена для клиента: {FormatMoney(minCost)}"
            : $"Цены для клиента: от {FormatMoney(minCost)} до {FormatMoney(maxCost)}";
        var only = list
            .OrderBy(speak)
            .ThenBy(q => q.TypicalDurationDays ?? int.MaxValue)
            .First();
        return new TariffManagerOfferScript(
            "Правило: других тарифов нет — только «Посылочка» (до пункта выдачи, готовая коробка СДЭК). Назовите цену и уточните, подходит ли.",
            rangeLine,
            FormatManagerOfferLine("Единственный доступный тариф", only, speak(only)),
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// Joins Code, ModeCode and the invariant cost with "|", so cost 1250.5 ends the key in
    /// "|1250.5". Including the cost gives the same tariff at a new price a new key. A null option
    /// throws.
    /// </summary>
    public static string TariffOfferKey(OrderTariffQuoteOption option)
    {
        ArgumentNullException.ThrowIfNull(option);
        return string.Join('|', option.Code, option.ModeCode, option.Cost.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// «Все варианты равно быстро» — набор не пуст, у всех вариантов непустая
    /// <see cref="OrderTariffQuoteOption.DurationLabel"/> и все подписи совпадают.
    /// </summary>
    public static bool AllSameTypicalDuration(IEnumerable<OrderTariffQuoteOption> quotes)
    {
        var list = quotes as IList<OrderTariffQuoteOption> ?? quotes.ToList();
        if (list.Count == 0)
        {
            return false;
        }

        // The comparison is exact and case-sensitive after trimming, so "3 дн." and "3 дня" count
        // as different labels.
        var labels = list.Select(q => q.DurationLabel?.Trim() ?? string.Empty).ToList();
        if (labels.Any(string.IsNullOrEmpty))
        {
            return false;
        }

        return labels.Distinct(StringComparer.Ordinal).Count() == 1;
    }

    /// <summary>
    /// Chooses the rule text from three facts: whether any door option exists, whether durations
    /// are equal, and whether the parcel is heavy. Without a door option, weight is not mentioned.
    /// </summary>
    private static string BuildManagerPitchLine(
        bool hasDoor,
        bool isHeavy,
        decimal? estimatedWeightKg,
        bool allSameDuration)
    {
        if (!hasDoor)
        {
            return allSameDuration
                ? "Правило: «до двери» нет — предложите самый удобный до пункта выдачи. С низкой ценой — только если отправитель сам настаивает."
                : "Правило: «до двери» нет — предложите самый быстрый до пункта выдачи. С низкой ценой — только если отправитель сам настаивает.";
        }

        if (allSameDuration)
        {
            return isHeavy && estimatedWeightKg is { } w
                ? $"Правило: тяжёлое (~{w:0.##} кг), сроки одинаковые — сначала «до двери» (не тащить самому). " +
                  "Вариант с наименьшей ценой — только если отправитель сам настаивает."
                : "Правило: сроки одинаковые — сначала «до двери» (удобнее). Вариант с наименьшей ценой — только если отправитель сам настаивает.";
        }

        return isHeavy && estimatedWeightKg is { } w2
            ? $"Правило: тяжёлое (~{w2:0.##} кг) — сначала самый быстрый и «до двери» (не тащить самому). " +
              "Вариант с наименьшей ценой — только если отправитель сам настаивает."
            : "Правило: сначала самый быстрый и/или самый удобный из всех. Вариант с наименьшей ценой — только если отправитель сам настаивает.";
    }

    /// <summary>
    /// Prefers door quotes, then quotes with QuoteIsToDoorFromApi set to true, falling back to the
    /// wider pool when a narrower one is empty. Orders by typical days with unknown last, then by
    /// raw cost rather than spoken cost.
    /// </summary>
    private static OrderTariffQuoteOption PickFastestPreferredDoor(IReadOnlyList<OrderTariffQuoteOption> options)
    {
        var doorOnly = options.Where(q => q.IsToDoor).ToList();
        var candidates = doorOnly.Count > 0 ? doorOnly : options;
        var byExplicitDoor = candidates.Where(q => q.QuoteIsToDoorFromApi == true).ToList();
        var pool = byExplicitDoor.Count > 0 ? byExplicitDoor : candidates;
        return pool
            .OrderBy(q => q.TypicalDurationDays ?? int.MaxValue)
            .ThenBy(q => q.Cost)
            .First();
    }

    // При равном сроке сравниваем по озвучиваемой цене, а не по исходной.
    private static OrderTariffQuoteOption PickBestDoorBySpeakThenDuration(
        IReadOnlyList<OrderTariffQuoteOption> doorOptions,
        Func<OrderTariffQuoteOption, decimal> speak)
    {
        // Narrows the door list the same way as PickFastestPreferredDoor. Duration is compared
        // first, and spoken price only breaks ties.
        var preferred = doorOptions.Where(q => q.QuoteIsToDoorFromApi == true).ToList();
        var pool = preferred.Count > 0 ? preferred : doorOptions;
        return pool
            .OrderBy(q => q.TypicalDurationDays ?? int.MaxValue)
            .ThenBy(speak)
            .First();
    }

    /// <summary>
    /// Codes are compared case-insensitively and costs exactly, so the same tariff at a different
    /// raw cost counts as a different offer.
    /// </summary>
    private static bool SameTariffOffer(OrderTariffQuoteOption a, OrderTariffQuoteOption b) =>
        string.Equals(a.Code, b.Code, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.ModeCode, b.ModeCode, StringComparison.OrdinalIgnoreCase)
        && a.Cost == b.Cost;

    /// <summary>
    /// Produces "label: duration, price ₽ — name, mode". The duration label wins over typical days,
    /// a missing duration prints "срок н/д", and the mode part is left out when ModeName is blank.
    /// </summary>
    private static string FormatManagerOfferLine(string label, OrderTariffQuoteOption option, decimal speakCost)
    {
        var duration = !string.IsNullOrWhiteSpace(option.DurationLabel)
            ? option.DurationLabel!
            : option.TypicalDurationDays is { } d
                ? $"{d} дн."
                : "срок н/д";
        var mode = !string.IsNullOrWhiteSpace(option.ModeName) ? $", {option.ModeName}" : string.Empty;
        return $"{label}: {duration}, {FormatMoney(speakCost)} — {option.Name}{mode}";
    }

    /// <summary>
    /// Uses the current culture and 0.##, so 1250.50 prints as 1250.5 (with a comma in a Russian
    /// culture) and 1000 as 1000, with no thousands grouping.
    /// </summary>
    private static string FormatMoney(decimal amount) =>
        $"{amount:0.##} ₽";

    private static string FormatDurationForAdvantage(OrderTariffQuoteOption option) =>
        !string.IsNullOrWhiteSpace(option.DurationLabel)
            ? option.DurationLabel!
            : option.TypicalDurationDays is { } days
                ? $"{days} дн."
                : "—";

    /// <summary>
    /// Normalised the same way as dimension parsing: "2,5" and "2.5" give 2.5. Zero and negative
    /// weights return false.
    /// </summary>
    public static bool TryParseWeightKg(string? text, out decimal kg)
    {
        kg = 0m;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.Trim().Replace(',', '.');
        if (!decimal.TryParse(
            normalized,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out kg))
        {
            return false;
        }

        return kg > 0m;
    }

    /// <summary>
    /// Only the unpackaged-food flag blocks air, so every air check and air banner in this class
    /// follows that flag alone.
    /// </summary>
    public static bool BlocksAirTransport(
        CreateOrderDangerousGoodsChoice dangerousGoods,
        bool unpackagedFood) =>
        unpackagedFood;

    /// <summary>
    /// <see cref="CreateOrderDangerousGoodsChoice.AllowedClass9"/> (lithium battery/power bank)
    /// is shippable, but needs the paid <c>dangerCargo</c> (Опасный груз) additional service
    /// for tariff calculation. Not a transport restriction — see <see cref="BlocksAirTransport"/>.
    /// </summary>
    public static bool NeedsDangerCargoSurcharge(CreateOrderDangerousGoodsChoice dangerousGoods) =>
        dangerousGoods == CreateOrderDangerousGoodsChoice.AllowedClass9;

    /// <summary>
    /// Additional service codes for tariff availability checks: <see cref="Ek5DangerCargoServiceCode"/>
    /// when the surcharge applies, otherwise empty.
    /// </summary>
    public static IReadOnlyList<string> GetTariffAdditionalServiceAliases(
        CreateOrderDangerousGoodsChoice dangerousGoods)
    {
        // Returns a one-element list with the service code for class 9, otherwise an empty array.
        return NeedsDangerCargoSurcharge(dangerousGoods)
            ? [Ek5DangerCargoServiceCode]
            : Array.Empty<string>();
    }

    /// <summary>
    /// Empty unless the class 9 surcharge applies.
    /// </summary>
    public static string GetClass9SurchargeBanner(
        CreateOrderDangerousGoodsChoice dangerousGoods) =>
        NeedsDangerCargoSurcharge(dangerousGoods)
            ? Class9SurchargeBanner
            : string.Empty;

    /// <summary>
    /// False for an unknown tariff and for «Посылочка» when the estimated weight exceeds
    /// <see cref="PosylochkaMaxWeightKg"/>.
    /// </summary>
    public static bool IsTariffAvailable(
        CreateOrderTariffChoice tariff,
        CreateOrderDangerousGoodsChoice dangerousGoods,
        bool unpackagedFood,
        decimal? estimatedWeightKg = null)
    {
        if (tariff == CreateOrderTariffChoice.None)
        {
            return false;
        }

        // Only Posylochka has a weight rule here; a null estimate or exactly 18 kg keeps it
        // available. Every other tariff except None is available.
        if (tariff == CreateOrderTariffChoice.Posylochka
            && estimatedWeightKg is { } kg
            && kg > PosylochkaMaxWeightKg)
        {
            return false;
        }

        return true;
    }

    /// <summary>Weight banner for «Посылочка» vs 18 kg; empty if unknown/within limit.</summary>
    public static string GetWeightRestrictionBanner(decimal? estimatedWeightKg) =>
        estimatedWeightKg is { } kg && kg > PosylochkaMaxWeightKg
            ? $"По весу (~{kg:0.##} кг) тариф «Посылочка» недоступен " +
              $"(лимит {PosylochkaMaxWeightKg:0} кг) — даже до упаковки."
            : string.Empty;

    public static string GetAirRestrictionBanner(
        CreateOrderDangerousGoodsChoice dangerousGoods,
        bool unpackagedFood)
    {
        // Returns an empty string when air is allowed, otherwise the fixed food restriction text.
        if (!BlocksAirTransport(dangerousGoods, unpackagedFood))
        {
            return string.Empty;
        }

        return
            "Варианты самолётом недоступны: еда не в заводской упаковке — только по земле.";
    }

    /// <summary>
    /// Builds one line joined by " · ": the tariff title, then the description, then the final
    /// price or, if that is blank, the approximate price, then the class 9 and food notes, then the
    /// chosen services. Prices are inserted as the given text with " ₽" added, not reformatted.
    /// </summary>
    public static string BuildFinalizeSummary(
        CreateOrderTariffChoice tariff,
        string? approximatePrice,
        string? finalPrice,
        bool insurance,
        bool sms,
        bool signaturePhoto,
        bool inventory,
        CreateOrderDangerousGoodsChoice dangerousGoods = CreateOrderDangerousGoodsChoice.None,
        bool unpackagedFood = false,
        string? packageDescription = null)
    {
        var parts = new List<string>
        {
            $"Тариф: {GetTariffTitle(tariff)}",
        };

        var description = NormalizePackageDescription(packageDescription);
        if (!string.IsNullOrEmpty(description))
        {
            parts.Add($"Вложение: {description}");
        }

        // A non-blank final price hides the approximate one.
        if (!string.IsNullOrWhiteSpace(finalPrice))
        {
            parts.Add($"Итого: {finalPrice.Trim()} ₽");
        }
        else if (!string.IsNullOrWhiteSpace(approximatePrice))
        {
            parts.Add($"Примерно: {approximatePrice.Trim()} ₽");
        }

        if (dangerousGoods == CreateOrderDangerousGoodsChoice.AllowedClass9)
        {
            parts.Add("класс 9 → доп.услуга «Опасный груз»");
        }

        if (unpackagedFood)
        {
            parts.Add("продукты (незаводская упаковка)");
        }

        var services = new List<string>();
        if (insurance) { services.Add("страховка"); }
        if (sms) { services.Add("SMS"); }
        if (signaturePhoto) { services.Add("подпись/фото"); }
        if (inventory) { services.Add("опись"); }
        if (services.Count > 0)
        {
            parts.Add($"Услуги: {string.Join(", ", services)}");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Calculation mode for a quote: to postamat, to warehouse (pickup point) or to door.
    /// </summary>
    public static string ResolveCalculationCalcMode(OrderTariffQuoteOption option)
    {
        // Postamat is checked before door, so a postamat quote never maps to the door mode. Any
        // other quote that is not to door maps to warehouse-to-warehouse.
        ArgumentNullException.ThrowIfNull(option);
        if (option.IsToPostamat)
        {
            return "WAREHOUSE_TO_POSTAMAT";
        }

        if (!option.IsToDoor)
        {
            return "WAREHOUSE_TO_WAREHOUSE";
        }

        return "WAREHOUSE_TO_DOOR";
    }

    /// <summary>
    /// Итоговая сумма заказа. Приоритет — <c>apiTotalCost</c> («Сумма оказанных услуг» с карточки
    /// созданного заказа). Без него — доставка + обязательный ящик <see cref="OrderPackageBoxQuote"/>
    /// + страховка + дополнительные строки расчёта.
    /// </summary>
    public static decimal SpeakTotal(
        decimal deliveryCost,
        OrderInsuranceQuote? insurance,
        OrderPackageBoxQuote? mandatoryBox = null,
        decimal? apiTotalCost = null,
        IReadOnlyList<OrderCalculationExtraLine>? extraLines = null)
    {
        // A positive API total wins outright; zero or null falls back to summing the parts.
        if (apiTotalCost is { } fromApi && fromApi > 0m)
        {
            // «Сумма оказанных услуг» уже включает страховку — её не дублируем.
            return fromApi;
        }

        // Box, insurance and extra fees are clamped at zero, but the delivery cost is not.
        // Example: delivery 800, box 150, insurance 40 and one extra line of 30 give 1020; with
        // apiTotalCost 1100 the result is 1100.
        var total = deliveryCost + Math.Max(0m, mandatoryBox?.Fee ?? 0m);
        if (insurance is not null)
        {
            total += Math.Max(0m, insurance.Fee);
        }

        if (extraLines is { Count: > 0 })
        {
            foreach (var line in extraLines)
            {
                total += Math.Max(0m, line.Cost);
            }
        }

        return total;
    }

    /// <summary>
    /// Same format as the private FormatMoney, available to callers outside this class.
    /// </summary>
    public static string FormatMoneyRub(decimal amount) => $"{amount:0.##} ₽";

    /// <summary>
    /// «Тариф + страховка = итого» для чека под тарифом — чтобы клиент видел реальную
    /// сумму заказа, а не только тариф-доставку.
    /// </summary>
    /// <param name="deliveryCost">Цена тарифа «доставка» (без страховки и без обязательного ящика).</param>
    /// <param name="insurance">
    /// Расчёт страховки; <c>Fee == 0</c> при <c>Required=false</c> — страхование ещё можно
    /// <b>увеличить</b> до нужной суммы.
    /// </param>
    /// <param name="mandatoryBox">
    /// Обязательный сбор за упаковку; показываем отдельной строкой.
    /// </param>
    public static string FormatTariffInsuranceBreakdown(
        decimal deliveryCost,
        OrderInsuranceQuote? insurance,
        OrderPackageBoxQuote? mandatoryBox = null,
        IReadOnlyList<OrderCalculationExtraLine>? extraLines = null)
    {
        // Segments are joined with " + " and always start with delivery, then the box, then the
        // extra lines, then one insurance segment.
        var segments = new List<string>
        {
            $"Доставка {FormatMoneyRub(deliveryCost)}",
        };
        if (mandatoryBox is not null)
        {
            // Falls back to the box code when the box has no name; extra lines below do the same.
            var boxName = string.IsNullOrWhiteSpace(mandatoryBox.Name) ? mandatoryBox.Code : mandatoryBox.Name;
            segments.Add($"короб {FormatMoneyRub(mandatoryBox.Fee)} (обяз., {boxName})");
        }

        if (extraLines is { Count: > 0 })
        {
            foreach (var line in extraLines)
            {
                var lineName = string.IsNullOrWhiteSpace(line.Name) ? line.Code : line.Name;
                segments.Add($"{lineName} {FormatMoneyRub(line.Cost)}");
            }
        }

        // Null insurance is stated as not loaded instead of showing a price.
        if (insurance is null)
        {
            segments.Add("страховка не загружена");
            return string.Join(" + ", segments);
        }

        // Required insurance shows the fee when it is positive, otherwise it asks to check the fee
        // against the declared value. The declared part names the minimum when it is above zero.
        // Example: fee 40 and minimum 5000 give "страховка 40 ₽ (обяз., объявл. от 5000 ₽)".
        if (insurance.Required)
        {
            var declaredPart = insurance.MinDeclaredCost > 0m
                ? $"объявл. от {FormatMoneyRub(insurance.MinDeclaredCost)}"
                : "объявленная стоимость";
            if (insurance.Fee > 0m)
            {
                segments.Add($"страховка {FormatMoneyRub(insurance.Fee)} (обяз., {declaredPart})");
            }
            else
            {
                segments.Add($"страховка обяз. ({declaredPart}) — сбор уточните по сумме объявления");
            }

            return string.Join(" + ", segments);
        }

        // Optional insurance with a fee or a minimum shows "от" and the fee, or "по желанию" when
        // the fee is zero. With neither, it is simply listed as not required.
        if (insurance.MinDeclaredCost > 0m || insurance.Fee > 0m)
        {
            var feePart = insurance.Fee > 0m ? $"от {FormatMoneyRub(insurance.Fee)}" : "по желанию";
            segments.Add($"страховка не обяз. ({feePart}) — можно поднять объявл. позже");
            return string.Join(" + ", segments);
        }

        segments.Add("страховка не обязательна");
        return string.Join(" + ", segments);
    }
}
