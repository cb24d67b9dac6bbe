/*
 * Parses JSON from employee and individual endpoints into session hints, a phone number and an
 * organization INN. It also exposes the INN, phone and full-name normalizers on their own. Each
 * reader parses its own JsonDocument and disposes it before returning, so only strings leave the
 * method. Missing properties or values of the wrong kind yield null through ReadString and
 * ReadArray. Malformed JSON makes JsonDocument.Parse throw.
 */
using System.Linq;
using System.Text.Json;

namespace QualaTec.Core.Crm;

public static class EmployeeOrganizationReader
{
    /// <summary>
    /// Подсказки сессии из <c>GET /v2/employees/current</c>: ФИО, UUID сотрудника и юрлица.
    /// </summary>
    public static Ek5SessionHints ReadSession(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        string? fio = ReadFio(root);

        // The top-level legalEntityUuid is only a fallback; a string uuid inside a legalEntity
        // object replaces it.
        string? legalEntityUuid = ReadString(root, "legalEntityUuid");
        if (root.TryGetProperty("legalEntity", out JsonElement legalEntity) && legalEntity.ValueKind == JsonValueKind.Object)
        {
            legalEntityUuid = ReadString(legalEntity, "uuid") ?? legalEntityUuid;
        }

        string? employeeUuid = ReadString(root, "employeeUuid");

        return new Ek5SessionHints(fio, employeeUuid, legalEntityUuid);
    }

    public static string? ReadPhone(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        // A missing or non-array individualPhones gives null.
        if (!root.TryGetProperty("individualPhones", out JsonElement phones) || phones.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Returns the first entry that normalizes and skips non-strings and invalid numbers. For
        // example, [5, "abc", "8 900 000-00-00"] yields "79000000000".
        foreach (JsonElement phone in phones.EnumerateArray())
        {
            if (phone.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            string? normalized = NormalizePhone(phone.GetString());
            if (normalized is not null)
            {
                return normalized;
            }
        }

        return null;
    }

    /// <summary>
    /// ИНН из <c>GET /v3/individuals/{uuid}/info?actual=true</c> — только requisites с явным типом ИНН.
    /// </summary>
    public static string? ReadOrganizationInn(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        // Holds the first valid INN whose type is not marked as organization or counterparty. It
        // is returned only if no marked requisite appears.
        string? fallback = null;

        foreach (JsonElement requisite in EnumerateRequisites(doc.RootElement))
        {
            string? type = ReadString(requisite, "type");
            string? value = ReadString(requisite, "value");
            // Skips requisites without a string type and value, types not mentioning ИНН, and
            // values that do not reduce to 10 or 12 digits.
            if (type is null || value is null || !type.Contains("ИНН", StringComparison.OrdinalIgnoreCase)
                || !TryNormalizeInn(value, out string inn))
            {
                continue;
            }

            // A marked type wins immediately, even when an unmarked INN came earlier in the order
            // EnumerateRequisites yields.
            if (type.Contains("контрагент", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("организа", StringComparison.OrdinalIgnoreCase))
            {
                return inn;
            }

            fallback ??= inn;
        }

        return fallback;
    }

    public static bool TryNormalizeInn(string? raw, out string inn)
    {
        // Keeps digits only, treating null as empty. A result of 10 or 12 digits passes, so "12-34
        // 567890" gives "1234567890", while 11 digits fail.
        string digits = new string((raw ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length is 10 or 12)
        {
            inn = digits;
            return true;
        }

        inn = string.Empty;
        return false;
    }

    public static string? NormalizePhone(string? raw)
    {
        // Reduces the input to digits, rewrites a leading 8 in 11 digits to 7, and prefixes 7 to a
        // 10-digit number. It then accepts only 11 digits that start with 79. So "900 000 00 00"
        // becomes "79000000000", while "+7 495 000 00 00" returns null.
        string digits = new string((raw ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits[0] == '8')
        {
            digits = $"7{digits[1..]}";
        }

        if (digits.Length == 10)
        {
            digits = $"7{digits}";
        }

        if (digits.Length != 11 || !digits.StartsWith("79", StringComparison.Ordinal))
        {
            return null;
        }

        return digits;
    }

    /// <summary>ФИО из сессии; отсекает email в <c>individual.rus</c> и мусор без пробелов.</summary>
    public static string? NormalizeFio(string? raw)
    {
        // Any '@' rejects the value as an email.
        if (string.IsNullOrWhiteSpace(raw) || raw.Contains('@'))
        {
            return null;
        }

        // A null separator array splits on whitespace. Fewer than two words give null; otherwise
        // the words are rejoined with single spaces, so " A  B " becomes "A B".
        string[] parts = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            return null;
        }

        return string.Join(' ', parts);
    }

    private static string? ReadFio(JsonElement root)
    {
        // Only a string at individual.rus is read; any other shape returns null.
        if (!root.TryGetProperty("individual", out JsonElement individual) || individual.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (individual.TryGetProperty("rus", out JsonElement rus) && rus.ValueKind == JsonValueKind.String)
        {
            return NormalizeFio(rus.GetString());
        }

        return null;
    }

    /// <summary>
    /// Yields top-level requisites first, then those of a contragent object, which fixes which
    /// unmarked INN becomes the fallback.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<JsonElement> EnumerateRequisites(JsonElement root)
    {
        foreach (JsonElement requisite in ReadArray(root, "requisites"))
        {
            yield return requisite;
        }

        if (root.TryGetProperty("contragent", out JsonElement contragent) && contragent.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonElement requisite in ReadArray(contragent, "requisites"))
            {
                yield return requisite;
            }
        }
    }

    /// <summary>
    /// Yields only object items; a missing or non-array property yields nothing.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<JsonElement> ReadArray(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement items))
        {
            yield break;
        }

        if (items.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (JsonElement item in items.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Non-string values, numbers included, give null rather than their text.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
