/*
 * Builds plain text from the wizard draft for copying into EK5. The local Add helper appends
 * "label: value" lines in a fixed order and skips blank values, and the lines are joined with the
 * platform newline. The dangerous-goods and food lines are fixed texts added only when their
 * choice is set. Names and phones go through Person, so either half may be missing.
 */
namespace QualaTec.Core.Orders;

/// <summary>
/// Текст для копирования в ЭК5, когда заказ оформляют там (многоместное, сбой): по строке на
/// каждое уже названное значение черновика мастера; пустые поля пропускаются.
/// </summary>
public static class CreateOrderEk5HandoffText
{
    public static string Build(CreateOrderWizardDraftState draft, string senderOfficeLabel, string? senderCityName)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var lines = new List<string>();
        Add("Офис приёма", senderOfficeLabel);
        Add("Город отправителя", senderCityName);
        Add("Отправитель", Person(draft.PartySenderFullName, draft.PartySenderPhone));
        Add("Контакт у стойки", Person(draft.ClientContactName, draft.ClientPhone));
        Add("Вложение", CreateOrderWizard.NormalizePackageDescription(draft.PackageDescription));
        if (draft.DangerousGoodsChoice == CreateOrderDangerousGoodsChoice.AllowedClass9)
            Add("Опасный груз", "батарея/повербанк (класс 9)");
        if (draft.UnpackagedFood)
            Add("Еда", "не в заводской упаковке — только по земле");
        Add("Вес, кг", draft.EstimatedWeightKg);
        // Concatenating the three parts tests whether any dimension is filled. If only some are,
        // the empty ones show as gaps between the × signs: length 40, an empty width and height 20
        // give "40××20".
        if (!string.IsNullOrWhiteSpace(draft.EstimatedLengthCm + draft.EstimatedWidthCm + draft.EstimatedHeightCm))
            Add("Габариты, см (Д×Ш×В)", $"{draft.EstimatedLengthCm.Trim()}×{draft.EstimatedWidthCm.Trim()}×{draft.EstimatedHeightCm.Trim()}");
        Add("Город получателя", draft.ReceiverCityName);
        // The EK5 tariff name is used when present; otherwise the wizard's own title for the
        // chosen tariff is used.
        if (draft.SelectedTariff != CreateOrderTariffChoice.None)
            Add("Тариф", string.IsNullOrWhiteSpace(draft.SelectedEk5TariffName) ? CreateOrderWizard.GetTariffTitle(draft.SelectedTariff) : draft.SelectedEk5TariffName);
        Add("Объявленная стоимость, ₽", draft.DeclaredCostText);
        Add("Получатель", Person(draft.PartyReceiverFullName, draft.PartyReceiverPhone));
        Add("Адрес получателя", draft.FinalizeDoorAddress);
        // The pickup office code is used when the office name is blank.
        Add("Пункт выдачи", string.IsNullOrWhiteSpace(draft.FinalizePickupOfficeName) ? draft.FinalizePickupOfficeCode : draft.FinalizePickupOfficeName);
        return string.Join(Environment.NewLine, lines);

        void Add(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                lines.Add($"{label}: {value.Trim()}");
        }
    }

    /// <summary>
    /// Joins the non-blank parts with ", ". Name and phone give "name, phone", one alone gives just
    /// that one, and neither gives an empty string, which Add then skips.
    /// </summary>
    private static string Person(string? name, string? phone) =>
        string.Join(", ", new[] { name, phone }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
}
