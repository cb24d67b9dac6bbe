/*
 * Decides whether an order's responsible office is the user's own office, and turns that result
 * into a short hint for the manager. Classify compares codes case-insensitively after trimming.
 * GetManagerHint returns text only for OurOffice and OtherOffice, and null otherwise.
 */
namespace QualaTec.Core.Orders;

public static class DeliveryResponsibility
{
    public static DeliveryResponsibilityKind Classify(string? responsibleOffice, string userOfficeCode)
    {
        if (string.IsNullOrWhiteSpace(responsibleOffice) || string.IsNullOrWhiteSpace(userOfficeCode))
            return DeliveryResponsibilityKind.Unknown;

        // The first comma token is taken as the code, so "MOS13G, Moscow" gives "MOS13G". If there
        // is no such token, the whole trimmed string is used instead.
        var ours = OfficePlacementParser.TryExtractOfficeCode(responsibleOffice);
        if (string.IsNullOrWhiteSpace(ours))
            ours = responsibleOffice.Trim();

        if (ours.Equals(userOfficeCode.Trim(), StringComparison.OrdinalIgnoreCase))
            return DeliveryResponsibilityKind.OurOffice;

        // If the first token does not match, every comma part is tried, so "Moscow, MOS13G"
        // against "mos13g" still gives OurOffice.
        foreach (var part in responsibleOffice.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Equals(userOfficeCode.Trim(), StringComparison.OrdinalIgnoreCase))
                return DeliveryResponsibilityKind.OurOffice;
        }

        return DeliveryResponsibilityKind.OtherOffice;
    }

    /// <summary>Короткая пометка для менеджера / бейджа в списке.</summary>
    public static string? GetManagerHint(DeliveryResponsibilityKind kind) => kind switch
    {
        DeliveryResponsibilityKind.OurOffice =>
            "Вопросы клиента по этому заказу — ваша зона ответственности.",
        DeliveryResponsibilityKind.OtherOffice =>
            "Если получатель или отправитель спрашивает у вас — подключайте ответственный офис / поддержку. Не решайте эту проблему в одиночку.",
        _ => null
    };
}
