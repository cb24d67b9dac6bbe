/*
 * Turns a typed login into a corporate email: a bare login gets the domain appended, and a full
 * address must already end with it.
 */
namespace QualaTec.Core.Auth;

public static class TorrirelEmailNormalizer
{
    public const string Domain = "@torrirel.ru";

    public static bool TryNormalize(string input, out string email, out string? error)
    {
        email = string.Empty;
        error = null;

        string trimmed = input.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            error = "Введите логин";
            return false;
        }

        if (trimmed.Contains('@'))
        {
            if (!trimmed.EndsWith(Domain, StringComparison.OrdinalIgnoreCase))
            {
                error = "Используйте корпоративный логин или email @torrirel.ru";
                return false;
            }

            // The address is returned as typed, including the domain's casing, because the check
            // ignores case.
            email = trimmed;
            return true;
        }

        email = trimmed + Domain;
        return true;
    }
}
