/*
 * Masks personal data on the pickup-point screen: the surname keeps only its first letter and a
 * phone number keeps only its last four digits. The Has... methods tell whether masking would hide
 * anything, so a show button can be offered only then.
 */
using System.Linq;

namespace QualaTec.Core.Orders;

/// <summary>Маскирование ПДн для экрана ПВЗ до осознанного «Показать».</summary>
public static class PersonalDataMasking
{
    public static string MaskFullName(string? fullName)
    {
        // Null becomes the dash, while a blank string or the dash itself is returned unchanged.
        if (string.IsNullOrWhiteSpace(fullName) || fullName == "—")
            return fullName ?? "—";

        // This splits on ordinary spaces only and masks just the first word, so "Иванов Иван
        // Петрович" becomes "И***** Иван Петрович".
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return "—";

        if (parts.Length == 1)
            return MaskSurname(parts[0]);

        var surname = MaskSurname(parts[0]);
        var rest = string.Join(" ", parts.Skip(1));
        return surname + " " + rest;
    }

    public static string MaskPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return "—";

        var digits = ExtractDigits(phone);
        // With fewer than four digits, the input is returned exactly as typed.
        if (digits.Length < 4)
            return phone;

        var last4 = digits[^4..];
        // Ten digits, or eleven starting with 7 or 8, are shown in +7 form, so "8 916 123-45-67"
        // becomes "+7 (***) ***-45-67". Any other length becomes stars plus the last four digits;
        // for example, 12 digits give eight stars.
        if (digits.Length == 10)
            return $"+7 (***) ***-{last4[..2]}-{last4[2..]}";

        if (digits.Length == 11 && (digits[0] == '7' || digits[0] == '8'))
            return $"+7 (***) ***-{last4[..2]}-{last4[2..]}";

        var hidden = digits.Length - 4;
        return new string('*', hidden) + last4;
    }

    public static bool HasMaskableFullName(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName) || fullName == "—")
            return false;

        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 1 && parts[0].Length > 1;
    }

    public static bool HasMaskablePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return false;

        // MaskPhone hides nothing when there are exactly four digits, so four digits count as not
        // maskable.
        return ExtractDigits(phone).Length > 4;
    }

    private static string MaskSurname(string surname)
    {
        // A one-letter surname is replaced entirely by a single star.
        if (surname.Length <= 1)
            return "*";

        return surname[0] + new string('*', surname.Length - 1);
    }

    private static string ExtractDigits(string value) =>
        new(value.Where(char.IsDigit).ToArray());
}
