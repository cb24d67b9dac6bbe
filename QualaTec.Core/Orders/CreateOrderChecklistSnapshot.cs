/*
 * Holds a read-only record of one finished order dialogue and turns it into display rows.
 * BuildRows walks the properties in a fixed order and emits label/value pairs. Rows added through
 * Add always appear, while AddIfPresent drops blank values and values that are only a dash.
 * BuildSections calls BuildRows again and sorts each row into one of up to five titled groups by
 * its exact label text. The summary line, the effective sender contact and several labels come
 * from static helpers on CreateOrderWizard, so this class only formats them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QualaTec.Core.Orders;

/// <summary>
/// Итоговая карточка диалога для менеджера: что обсудили и что оформляется в СДЭК.
/// </summary>
public sealed class CreateOrderChecklistSnapshot
{
    /// <summary>
    /// Not read by BuildRows, so the creation time never shows up in the rows or sections.
    /// </summary>
    public required DateTime CreatedAtUtc { get; init; }
    public required CreateOrderWizardOutcome Outcome { get; init; }
    public required CreateOrderScenarioKind Scenario { get; init; }
    public required CreateOrderSenderKind SenderKind { get; init; }

    /// <summary>Известен ли бизнес-лид для вопросов менеджеру.</summary>
    public required bool BusinessLeadPassed { get; init; }

    /// <summary>Контакт заявителя (при наличии в потоке).</summary>
    public required string LeadContactName { get; init; }

    /// <summary>Телефон заявителя.</summary>
    public required string LeadPhone { get; init; }

    /// <summary>Организация / ИП.</summary>
    public required string LeadOrganization { get; init; }

    /// <summary>Контактное лицо по заказу (если отличается от лида).</summary>
    public required string ClientContactName { get; init; }

    /// <summary>Телефон контактного лица.</summary>
    public required string ClientPhone { get; init; }

    /// <summary>Причина закрытия без отправки.</summary>
    public required string ConsultationCloseReason { get; init; }

    /// <summary>Подтверждён ли состав посылки / список запрещённого.</summary>
    public required bool ForbiddenCargoConfirmed { get; init; }

    /// <summary>Краткое описание вложения.</summary>
    public required string PackageDescription { get; init; }

    /// <summary>Причина отказа до работы с СДЭК.</summary>
    public required string RefuseReason { get; init; }

    public required CreateOrderDangerousGoodsChoice DangerousGoods { get; init; }
    public required bool UnpackagedFood { get; init; }

    /// <summary>
    /// Drives the "Способ доставки" row through CreateOrderWizard.GetTariffTitle; the two strings
    /// below feed the separate tariff-name row.
    /// </summary>
    public required CreateOrderTariffChoice Tariff { get; init; }
    public required string Ek5TariffCode { get; init; }
    public required string Ek5TariffName { get; init; }

    /// <summary>Сверху вниз: дверь → дверь → склад–склад → посылка → СДЭК.Парсел.</summary>
    public required bool OfferedDoorFirst { get; init; }

    public required bool NamedTariffOptionsWithPrice { get; init; }

    public required bool EmphasizedSpeedAndMode { get; init; }

    /// <summary>
    /// Never shown as its own row; it only picks the label text for the three offer rows in
    /// BuildRows.
    /// </summary>
    public required bool OnlyPosylochkaOffer { get; init; }

    public required bool VisualEstimateDone { get; init; }

    /// <summary>Код ПВЗ по геолокации (если был).</summary>
    public required string SenderOfficeCode { get; init; }

    public required string SenderCityName { get; init; }
    public required string SenderCityUuid { get; init; }
    public required string ReceiverCityName { get; init; }
    public required string ReceiverCityUuid { get; init; }
    /// <summary>
    /// Size and weight are kept as raw strings, then trimmed and printed without any parsing or
    /// unit checks.
    /// </summary>
    public required string EstimatedWeightKg { get; init; }
    public required string EstimatedLengthCm { get; init; }
    public required string EstimatedWidthCm { get; init; }
    public required string EstimatedHeightCm { get; init; }
    public required string PackagePresetCode { get; init; }

    public required string ApproximatePrice { get; init; }
    public required bool BrandedPackagingOffered { get; init; }
    public required bool ExactMeasuresEntered { get; init; }
    public required string FinalPrice { get; init; }
    public required bool OfferInsurance { get; init; }
    /// <summary>
    /// Shown only when OfferInsurance is false, and a blank reason becomes a dash.
    /// </summary>
    public required string InsuranceDeclineReason { get; init; }
    public required bool OfferSms { get; init; }
    public required bool OfferSignaturePhoto { get; init; }
    public required bool OfferInventory { get; init; }

    public required string PartySenderFullName { get; init; }
    public required string PartySenderPhone { get; init; }
    public required string PartyReceiverFullName { get; init; }
    public required string PartyReceiverPhone { get; init; }
    public required bool BusinessCardOffered { get; init; }

    /// <summary>
    /// Used for the "Отправитель" row in place of PartySenderFullName, so that row can show
    /// ClientContactName through the wizard helper's choice.
    /// </summary>
    public string EffectiveSenderName =>
        CreateOrderWizard.ResolveSenderContactName(PartySenderFullName, ClientContactName);

    public string EffectiveSenderPhone =>
        CreateOrderWizard.ResolveSenderContactPhone(PartySenderPhone, ClientPhone);

    /// <summary>
    /// When Outcome is CreateOrder this is a full order summary; for every other outcome it is only
    /// the outcome title.
    /// </summary>
    public string SummaryLine =>
        Outcome == CreateOrderWizardOutcome.CreateOrder
            ? CreateOrderWizard.BuildFinalizeSummary(
                Tariff,
                ApproximatePrice,
                FinalPrice,
                OfferInsurance,
                OfferSms,
                OfferSignaturePhoto,
                OfferInventory,
                DangerousGoods,
                UnpackagedFood,
                PackageDescription)
            : CreateOrderWizard.GetOutcomeTitle(Outcome);

    /// <summary>
    /// Row order here is the display order. The capacity of 40 is only a starting size; the list
    /// grows if more rows are added.
    /// </summary>
    public IReadOnlyList<(string Label, string Value)> BuildRows()
    {
        var rows = new List<(string Label, string Value)>(40);

        Add(rows, "Итог", CreateOrderWizard.GetOutcomeTitle(Outcome));
        Add(rows, "Режим", CreateOrderWizard.GetScenarioTitle(Scenario));
        Add(rows, "Тип отправителя", FormatSenderKind(SenderKind));

        // Lead rows appear only for Business senders, so lead fields filled in for other sender
        // kinds are silently left out.
        if (SenderKind == CreateOrderSenderKind.Business)
        {
            Add(rows, "Лид менеджеру", YesNo(BusinessLeadPassed));
            AddIfPresent(rows, "Лид: контакт", LeadContactName);
            AddIfPresent(rows, "Лид: телефон", LeadPhone);
            AddIfPresent(rows, "Лид: организация", LeadOrganization);
        }

        AddIfPresent(rows, "Почему без отправки", ConsultationCloseReason);

        AddIfPresent(rows, "Что к отправке", PackageDescription);
        Add(rows, "Запрещённый груз проверен", YesNo(ForbiddenCargoConfirmed));
        AddIfPresent(rows, "Причина отказа", RefuseReason);
        Add(rows, "Опасный груз", FormatDangerousGoods(DangerousGoods));
        // Added only when true, so this row never reads "Нет".
        if (UnpackagedFood)
            Add(rows, "Еда не в заводской упаковке", "Да");

        Add(rows, "Способ доставки", CreateOrderWizard.GetTariffTitle(Tariff));
        // The TORRIREL tariff row appears when either the name or the code is present. Name "Экспресс"
        // with no code gives "Экспресс (—)", and a code alone is shown without parentheses.
        if (!string.IsNullOrWhiteSpace(Ek5TariffName) || !string.IsNullOrWhiteSpace(Ek5TariffCode))
        {
            Add(rows, "Тариф СДЭК", string.IsNullOrWhiteSpace(Ek5TariffName)
                ? ValueOrDash(Ek5TariffCode)
                : $"{Ek5TariffName.Trim()} ({ValueOrDash(Ek5TariffCode)})");
        }

        // The label text depends on OnlyPosylochkaOffer. None of these labels is matched in
        // BuildSections, so these rows always land in the tariff section.
        Add(rows, CreateOrderWizard.GetOfferedDoorFirstLabel(OnlyPosylochkaOffer), YesNo(OfferedDoorFirst));
        Add(rows, CreateOrderWizard.GetNamedTariffOptionsLabel(OnlyPosylochkaOffer), YesNo(NamedTariffOptionsWithPrice));
        Add(rows, CreateOrderWizard.GetEmphasizedSpeedAndModeLabel(OnlyPosylochkaOffer), YesNo(EmphasizedSpeedAndMode));
        Add(rows, "Взвесили / измерили", YesNo(VisualEstimateDone));

        // An office code "A1" and city "Казань" give "A1 · Казань". A city alone gives just the
        // city, and both blank gives an empty string, which drops the row.
        var fromLabel = JoinParts(SenderOfficeCode, SenderCityName);
        AddIfPresent(rows, "Откуда", fromLabel);
        AddIfPresent(rows, "Куда", ReceiverCityName);

        // Length "30", blank width and height "10" give "30×—×10 см". With weight "2" the row
        // reads "2 кг · 30×—×10 см".
        var size = FormatSize(EstimatedLengthCm, EstimatedWidthCm, EstimatedHeightCm);
        var weightSize = JoinParts(
            string.IsNullOrWhiteSpace(EstimatedWeightKg) ? null : $"{EstimatedWeightKg.Trim()} кг",
            string.IsNullOrWhiteSpace(size) ? null : size);
        AddIfPresent(rows, "Вес / размер", weightSize);
        AddIfPresent(rows, "Готовый размер", PackagePresetCode);

        // ApproximatePrice "500" with a blank FinalPrice gives "ориентир 500 ₽". With both filled,
        // the two parts are joined by " · ".
        var price = JoinParts(
            string.IsNullOrWhiteSpace(ApproximatePrice) ? null : $"ориентир {ApproximatePrice.Trim()} ₽",
            string.IsNullOrWhiteSpace(FinalPrice) ? null : $"итого {FinalPrice.Trim()} ₽");
        AddIfPresent(rows, "Цена", price);

        Add(rows, "Фирменная упаковка", YesNo(BrandedPackagingOffered));
        Add(rows, "Размер подтвердили", YesNo(ExactMeasuresEntered));

        // Always present. "Нет" carries the decline reason in parentheses, or "(—)" when no reason
        // was given.
        Add(rows, "Страхование", OfferInsurance
            ? "Да"
            : $"Нет ({ValueOrDash(InsuranceDeclineReason)})");

        // Extras keep this fixed order, and the row is skipped when no extra is offered.
        var extras = new List<string>(3);
        if (OfferSms)
            extras.Add("SMS");
        if (OfferSignaturePhoto)
            extras.Add("подпись/фото");
        if (OfferInventory)
            extras.Add("опись");
        if (extras.Count > 0)
            Add(rows, "Доп. услуги", string.Join(", ", extras));

        AddIfPresent(rows, "Отправитель", FormatPerson(EffectiveSenderName, EffectiveSenderPhone));
        AddIfPresent(rows, "Получатель", FormatPerson(PartyReceiverFullName, PartyReceiverPhone));
        Add(rows, "Визитка", YesNo(BusinessCardOffered));

        // Goes through AddIfPresent, so a blank summary or title adds no row.
        AddIfPresent(rows, "Сводка", SummaryLine);

        return rows;
    }

    /// <summary>Секции для красивого Telegram (без склейки в одну кучу).</summary>
    public IReadOnlyList<(string Title, IReadOnlyList<(string Label, string Value)> Rows)> BuildSections()
    {
        // Rows are bucketed by exact label text. If a label is renamed in BuildRows but not in the
        // Is* predicates, that row falls through to the tariff section. Row order inside each
        // bucket follows BuildRows.
        var flat = BuildRows();
        var meta = new List<(string, string)>();
        var safety = new List<(string, string)>();
        var route = new List<(string, string)>();
        var tariff = new List<(string, string)>();
        var parties = new List<(string, string)>();

        foreach (var row in flat)
        {
            // The first matching predicate wins. Every label not listed, such as price, insurance,
            // extras and the tariff rows, goes to the tariff bucket.
            if (IsMeta(row.Label))
                meta.Add(row);
            else if (IsSafety(row.Label))
                safety.Add(row);
            else if (IsRoute(row.Label))
                route.Add(row);
            else if (IsParty(row.Label))
                parties.Add(row);
            else
                tariff.Add(row);
        }

        // Sections come out in this fixed order, and empty ones are left out, so the result may
        // hold fewer than five.
        var sections = new List<(string, IReadOnlyList<(string, string)>)>(5);
        if (meta.Count > 0)
            sections.Add(("Сценарий", meta));
        if (safety.Count > 0)
            sections.Add(("Безопасность", safety));
        if (route.Count > 0)
            sections.Add(("Маршрут и груз", route));
        if (tariff.Count > 0)
            sections.Add(("Тариф и предложение", tariff));
        if (parties.Count > 0)
            sections.Add(("Стороны", parties));

        return sections;
    }

    private static bool IsMeta(string label) =>
        label is "Итог" or "Режим" or "Тип отправителя" or "Лид менеджеру" or "Лид: контакт" or "Лид: телефон"
            or "Лид: организация" or "Почему без отправки";

    private static bool IsSafety(string label) =>
        label is "Что к отправке" or "Запрещённый груз проверен" or "Причина отказа" or "Опасный груз"
            or "Еда не в заводской упаковке";

    /// <summary>
    /// "Взвесили / измерили" is emitted among the tariff-offer rows but grouped here under route,
    /// so sectioned output orders rows differently from BuildRows.
    /// </summary>
    private static bool IsRoute(string label) =>
        label is "Откуда" or "Куда" or "Вес / размер" or "Готовый размер" or "Взвесили / измерили";

    private static bool IsParty(string label) =>
        label is "Отправитель" or "Получатель" or "Визитка" or "Сводка";

    private static void Add(List<(string, string)> rows, string label, string value) =>
        rows.Add((label, value));

    /// <summary>
    /// The stored value is trimmed. A value that trims to a single "—", as produced by ValueOrDash
    /// or JoinParts callers, counts as absent.
    /// </summary>
    private static void AddIfPresent(List<(string, string)> rows, string label, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Trim() == "—")
            return;

        rows.Add((label, value.Trim()));
    }

    /// <summary>
    /// Unknown enum values map to a dash. Since the caller uses Add rather than AddIfPresent, the
    /// row still appears showing "—".
    /// </summary>
    private static string FormatSenderKind(CreateOrderSenderKind kind) =>
        kind switch
        {
            CreateOrderSenderKind.PrivatePerson => "Частное лицо",
            CreateOrderSenderKind.Business => "Бизнес / ИП",
            CreateOrderSenderKind.HasContract => "Есть договор",
            _ => "—"
        };

    /// <summary>
    /// Only the two named choices get text; any other value prints as a dash.
    /// </summary>
    private static string FormatDangerousGoods(CreateOrderDangerousGoodsChoice choice) =>
        choice switch
        {
            CreateOrderDangerousGoodsChoice.None => "Нет",
            CreateOrderDangerousGoodsChoice.AllowedClass9 => "Класс 9 (допускаемый)",
            _ => "—"
        };

    /// <summary>
    /// Name "Иван" with phone "123" gives "Иван, 123". Either one alone is returned by itself, and
    /// both blank give an empty string so AddIfPresent drops the row.
    /// </summary>
    private static string FormatPerson(string name, string phone)
    {
        var n = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        var p = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
        if (n is null && p is null)
            return string.Empty;
        if (n is null)
            return p!;
        if (p is null)
            return n;
        return $"{n}, {p}";
    }

    /// <summary>
    /// Returns empty only when all three are blank; otherwise each missing side is filled with "—"
    /// so the positions stay readable.
    /// </summary>
    private static string FormatSize(string? length, string? width, string? height)
    {
        var l = length?.Trim() ?? string.Empty;
        var w = width?.Trim() ?? string.Empty;
        var h = height?.Trim() ?? string.Empty;
        if (l.Length == 0 && w.Length == 0 && h.Length == 0)
            return string.Empty;

        return $"{(l.Length > 0 ? l : "—")}×{(w.Length > 0 ? w : "—")}×{(h.Length > 0 ? h : "—")} см";
    }

    /// <summary>
    /// Blank and null parts are skipped, and the rest are trimmed and joined with " · ". An empty
    /// result lets AddIfPresent suppress the row.
    /// </summary>
    private static string JoinParts(params string?[] parts)
    {
        var clean = parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()).ToList();
        return clean.Count == 0 ? string.Empty : string.Join(" · ", clean);
    }

    private static string YesNo(bool value) => value ? "Да" : "Нет";

    /// <summary>
    /// Gives the dash that AddIfPresent treats as missing, so use it only with Add or inside
    /// composed text.
    /// </summary>
    private static string ValueOrDash(string value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
}
