/*
 * Splits a full Russian name into surname, first name and optional patronymic, and joins such
 * parts back into one space-separated string.
 */
namespace QualaTec.Core.Orders;

public readonly record struct PersonNameParts(
    string Surname,
    string FirstName,
    string FatherName);

/// <summary>
/// Формат ФИО: «Фамилия Имя Отчество» (отчество необязательно).
/// </summary>
public static class RussianPersonName
{
    public static bool TrySplit(string fullName, out PersonNameParts parts)
    {
        parts = default;
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return false;
        }

        // Tabs and runs of spaces count as one break. Example: «Иванов  Иван Петрович» gives three
        // tokens.
        var tokens = fullName.Split(
            [' ', '\t'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length < 2)
        {
            return false;
        }

        var surname = tokens[0];
        var firstName = tokens[1];
        // Every token after the second goes into the patronymic, so «Иванов Иван Петрович Оглы»
        // keeps «Петрович Оглы» together.
        var fatherName = tokens.Length > 2
            ? string.Join(' ', tokens.Skip(2))
            : string.Empty;

        if (string.IsNullOrWhiteSpace(surname) || string.IsNullOrWhiteSpace(firstName))
        {
            return false;
        }

        parts = new PersonNameParts(surname, firstName, fatherName);
        return true;
    }

    /// <summary>
    /// A blank patronymic is dropped, so the result never ends in a stray space.
    /// </summary>
    public static string FormatFullName(PersonNameParts parts) =>
        string.IsNullOrWhiteSpace(parts.FatherName)
            ? $"{parts.Surname} {parts.FirstName}".Trim()
            : $"{parts.Surname} {parts.FirstName} {parts.FatherName}".Trim();
}
