/*
 * Turns a check-login JSON response into a CheckLoginProfile with a display name, office UUID,
 * office code, office city and employee UUID. TryParse reads each field through two helpers that
 * return null for missing or non-string values. It falls back from the office object to top-level
 * fields, and to OfficeNameParser for the name and city. Any exception yields null.
 */
using System.Text.Json;

namespace QualaTec.Infrastructure.Ek5.Auth;

public sealed class CheckLoginProfile
{
    public string? DisplayName { get; init; }
    public string? OfficeUuid { get; init; }
    public string? OfficeCode { get; init; }
    public string? OfficeCity { get; init; }
    public string? EmployeeUuid { get; init; }
}

public static class CheckLoginResponseParser
{
    public static CheckLoginProfile? TryParse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Prefers individual.rus; only when that is missing or not a string is the name
            // derived from the top-level login value.
            var displayName = TryGetNestedString(root, "individual", "rus")
                ?? OfficeNameParser.TryParseDisplayNameFromLogin(TryGetString(root, "login"));

            string? officeUuid = null;
            string? officeCode = null;
            string? officeName = null;

            // A missing or non-object office leaves all three values null, so the fallbacks below
            // take over.
            if (root.TryGetProperty("office", out var office) && office.ValueKind == JsonValueKind.Object)
            {
                officeUuid = TryGetString(office, "uuid");
                officeCode = TryGetString(office, "systemName");
                officeName = TryGetString(office, "name")
                    ?? TryGetNestedString(office, "names", "rus");
            }

            officeUuid ??= TryGetString(root, "officeUuid");
            // Falls back to the first trimmed, non-empty comma-separated part of the office name,
            // e.g. "ABC, Moscow" gives "ABC"; a null name keeps the code null.
            officeCode ??= officeName?
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault();

            var officeCity = OfficeNameParser.TryExtractCityFromOfficeName(officeName);
            var employeeUuid = TryGetString(root, "employeeUuid");

            // City and employee UUID alone don't count: a response with no name, office UUID or
            // office code is rejected.
            if (string.IsNullOrWhiteSpace(displayName) &&
                string.IsNullOrWhiteSpace(officeUuid) &&
                string.IsNullOrWhiteSpace(officeCode))
                return null;

            return new CheckLoginProfile
            {
                DisplayName = displayName,
                OfficeUuid = officeUuid,
                OfficeCode = officeCode,
                OfficeCity = officeCity,
                EmployeeUuid = employeeUuid
            };
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetString(JsonElement element, string propertyName)
    {
        // Numbers, objects and JSON nulls count as missing rather than being converted.
        if (!element.TryGetProperty(propertyName, out var prop) || prop.ValueKind != JsonValueKind.String)
            return null;

        return prop.GetString();
    }

    private static string? TryGetNestedString(JsonElement element, params string[] path)
    {
        var current = element;
        foreach (var segment in path)
        {
            // TryGetProperty overwrites current at each step; checking ValueKind first avoids the
            // exception TryGetProperty throws on non-object elements.
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out current))
                return null;
        }

        if (current.ValueKind != JsonValueKind.String)
            return null;

        return current.GetString();
    }
}
