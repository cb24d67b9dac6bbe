using System.Text.Json;

namespace QualaTec.Infrastructure.Ek5.Auth;

/// <summary>
/// Имя физлица из ответа userinfo SSO.
/// </summary>
internal static class IndividualNameParser
{
    /// <summary>
    /// Returns null for malformed JSON, a non-object root, or when no name field holds non-blank
    /// text; it never throws.
    /// </summary>
    internal static string? TryParse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Вложенные варианты: { "individual": { "rus": "..." } }, { "names": { "rus": "..." } }
            var nested = TryGetNestedString(root, "individual", "rus") ?? TryGetNestedString(root, "names", "rus");
            if (!string.IsNullOrWhiteSpace(nested))
                return nested;

            // Плоские варианты (от самого содержательного к общему)
            foreach (var key in new[] { "nameRus", "fullName", "fio", "displayName", "name" })
            {
                if (root.TryGetProperty(key, out var prop) && prop.ValueKind == JsonValueKind.String)
                {
                    var value = prop.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }

            // Компоненты ФИО
            var surname = TryGetString(root, "surname");
            // This is reached only when "name" was absent or blank above, so it joins the
            // remaining parts, e.g. "Ivanov" + "Petrovich".
            var firstName = TryGetString(root, "name");
            var patronymic = TryGetString(root, "patronymic") ?? TryGetString(root, "fatherName");
            var joined = string.Join(' ', new[] { surname, firstName, patronymic }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            return string.IsNullOrWhiteSpace(joined) ? null : joined;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }

    /// <summary>
    /// Each step must land on an object; a missing segment or a non-object midway gives null, so
    /// the flat name fields are still read.
    /// </summary>
    private static string? TryGetNestedString(JsonElement element, params string[] path)
    {
        var current = element;
        foreach (var segment in path)
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out current))
                return null;
        }

        return current.ValueKind == JsonValueKind.String ? current.GetString() : null;
    }
}
