/*
 * Handles the Russian mobile mask +7 (XXX) XXX-XX-XX. Raw input is reduced to at most ten national
 * digits, and Format lays these out group by group as they are typed. CountNationalDigitsBefore
 * and CaretIndexAfterDigitCount work as a pair: an editor records how many digits sat before the
 * caret, then puts the caret back after reformatting.
 */
namespace QualaTec.Core.Orders;

/// <summary>
/// Маска мобильного телефона РФ (+7 (___) ___-__-__) — общая логика для регистрации и калькулятора.
/// </summary>
public static class RussianPhoneInput
{
    public const string Placeholder = "+7 (___) ___-__-__";
    public const int MaxNationalDigits = 10;
    public const int MaxFormattedLength = 18;

    public static string ExtractNationalDigits(string? input)
    {
        var digits = CreateOrderWizard.ExtractPhoneDigits(input);
        if (digits.Length == 0)
        {
            return string.Empty;
        }

        // A leading 7 or 8 is taken as the country prefix and dropped whenever more digits follow.
        // Example: 89123456789 becomes 9123456789, and a lone 7 or 8 yields an empty string.
        if (digits.Length >= 11 && (digits[0] == '7' || digits[0] == '8'))
        {
            digits = digits[1..];
        }
        else if (digits.Length > 1 && (digits[0] == '7' || digits[0] == '8'))
        {
            digits = digits[1..];
        }
        else if (digits is "7" or "8")
        {
            return string.Empty;
        }

        return digits.Length <= MaxNationalDigits
            ? digits
            : digits[..MaxNationalDigits];
    }

    public static string Format(string? input)
    {
        var nationalDigits = ExtractNationalDigits(input);
        if (nationalDigits.Length == 0)
        {
            return string.Empty;
        }

        // A group appears only once its digits are reached. Example: 91234 gives +7 (912) 34, and
        // ten digits fill all 18 characters of MaxFormattedLength.
        return nationalDigits.Length switch
        {
            <= 3 => $"+7 ({nationalDigits}",
            <= 6 => $"+7 ({nationalDigits[..3]}) {nationalDigits[3..]}",
            <= 8 => $"+7 ({nationalDigits[..3]}) {nationalDigits[3..6]}-{nationalDigits[6..]}",
            _ => $"+7 ({nationalDigits[..3]}) {nationalDigits[3..6]}-{nationalDigits[6..8]}-{nationalDigits[8..]}"
        };
    }

    public static int CaretIndexAfterDigitCount(string formatted, int nationalDigitsBeforeCaret)
    {
        if (string.IsNullOrEmpty(formatted) || nationalDigitsBeforeCaret <= 0)
        {
            return formatted.Length > 0 && formatted.StartsWith("+7", StringComparison.Ordinal)
                ? Math.Min(3, formatted.Length)
                : 0;
        }

        var count = 0;
        for (var index = 0; index < formatted.Length; index++)
        {
            if (!char.IsDigit(formatted[index]))
            {
                continue;
            }

            // Skips the 7 of the +7 prefix so that only national digits are counted. Example: in
            // +7 (912) 345, the fourth digit sits at index 9, so the caret goes to 10.
            if (count == 0 && formatted[index] == '7' && index < 2)
            {
                continue;
            }

            count++;
            if (count >= nationalDigitsBeforeCaret)
            {
                return index + 1;
            }
        }

        return formatted.Length;
    }

    public static int CountNationalDigitsBefore(string? text, int caretIndex)
    {
        if (string.IsNullOrEmpty(text) || caretIndex <= 0)
        {
            return 0;
        }

        caretIndex = Math.Min(caretIndex, text.Length);
        // Re-extracting over the prefix drops the prefix 7 in the same way, so +7 (91 counts 2.
        return ExtractNationalDigits(text[..caretIndex]).Length;
    }
}
