/*
 * Builds a license request body as a flat JSON object of strings. installation_id is always
 * present, and every other field appears only when it is not blank, trimmed.
 */
using System.Text.Json;

namespace QualaTec.Core.Crm;

public static class LicensePayload
{
    public static string ToJson(
        string installationId,
        string? version,
        string? login,
        string? inn,
        string? phone,
        string? fio)
    {
        // installation_id is stored as given, with no trimming or blank check.
        Dictionary<string, string> body = new()
        {
            ["installation_id"] = installationId,
        };

        Add(body, "version", TrimVersion(version));
        Add(body, "login", login);
        Add(body, "inn", inn);
        Add(body, "phone", phone);
        Add(body, "fio", fio);

        // A dictionary serializes as a JSON object, so skipped fields are absent rather than null.
        return JsonSerializer.Serialize(body);
    }

    public static string? TrimVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        string trimmed = version.Trim();
        // After trimming, a version longer than 32 characters keeps only its first 32.
        return trimmed.Length <= 32 ? trimmed : trimmed[..32];
    }

    private static void Add(Dictionary<string, string> body, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            body[name] = value.Trim();
        }
    }
}
