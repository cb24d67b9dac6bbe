using System.Text.RegularExpressions;

namespace QualaTec.Infrastructure.Ek5.Auth;

/// <summary>
/// Выделение кода ПВЗ, имени и города из технических подписей ЕК5: код в скобках в логине, город в названии или адресе офиса интеграций.
/// </summary>
public static class OfficeNameParser
{
    /// <summary>
    /// Only 2 to 16 uppercase Latin letters or digits inside brackets count as a code. Lowercase,
    /// Cyrillic or longer contents are skipped, and the search moves on to later brackets.
    /// </summary>
    private static readonly Regex OfficeCodeInLoginRegex = new(
        @"\(([A-Z0-9]{2,16})\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Код ПВЗ в первых скобках отображаемого логина проекта TORRIREL TMS.
    /// "(SPB506063), СПб_5 ТСТ_Эллинг (SPB506015)" → "SPB506063".
    /// Если кода в скобках нет — вернёт null.
    /// </summary>
    public static string? TryExtractOfficeCodeFromLogin(string? displayLogin)
    {
        if (string.IsNullOrWhiteSpace(displayLogin))
        {
            return null;
        }

        var m = OfficeCodeInLoginRegex.Match(displayLogin);
        // Group 1 holds the code without its brackets. Match returns the leftmost hit, so
        // "(SPB506063), X (SPB506015)" yields "SPB506063".
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Человекочитаемое имя проекта TORRIREL TMS из отображаемого логина — часть логина до первой открывающей скобки.
    /// "СПб_5 ТСТ_Эллинг (SPB506015)" → "СПб_5 ТСТ_Эллинг".
    /// Вернёт весь логин без крайних пробелов, если скобок нет или логин начинается со скобки.
    /// </summary>
    public static string? TryParseDisplayNameFromLogin(string? login)
    {
        if (string.IsNullOrWhiteSpace(login))
        {
            return null;
        }

        var parenIndex = login.IndexOf('(');
        // A bracket at index 0 would leave an empty name, so such logins fall through and return
        // whole, brackets included.
        if (parenIndex > 0)
        {
            return login[..parenIndex].Trim();
        }

        return login.Trim();
    }

    /// <summary>
    /// Город из пользовательского названия офиса API интеграций — 3-е непустое поле по запятой.
    /// "(115 ПВЗ стац) ТМТТ78, Хабаровск, Хабаровск (2343)" → "Хабаровск (2343)".
    /// Если полей два — вернёт второе, если меньше — null.
    /// </summary>
    public static string? TryExtractCityFromOfficeName(string? officeName)
    {
        if (string.IsNullOrWhiteSpace(officeName))
        {
            return null;
        }

        // Empty fields are dropped before counting, so "A,,B,C" gives the third field "C", not an
        // empty string.
        var parts = officeName.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 3)
        {
            return parts[2];
        }

        if (parts.Length == 2)
        {
            // Формат "(код), Город" без названия офиса: первое поле — код, второе — город.
            return parts[1];
        }

        return null;
    }

    /// <summary>
    /// Город из номерного адреса API интеграций — второе поле по запятой.
    /// "Россия, Санкт-Петербург, 7-я Красноармейская ул, д. 7 к. 3" → "Санкт-Петербург".
    /// </summary>
    public static string? TryExtractCityFromOfficeAddress(string? officeAddress)
    {
        if (string.IsNullOrWhiteSpace(officeAddress))
        {
            return null;
        }

        var firstComma = officeAddress.IndexOf(',');
        if (firstComma < 0)
        {
            // Только одно поле — не знаем, что это (город/улица), не рискуем.
            return null;
        }

        // With one comma the rest of the string is returned, so "Россия, " yields an empty string
        // rather than null.
        var afterFirstComma = officeAddress[(firstComma + 1)..].Trim();
        var secondComma = afterFirstComma.IndexOf(',');
        return secondComma >= 0 ? afterFirstComma[..secondComma].Trim() : afterFirstComma;
    }
}
