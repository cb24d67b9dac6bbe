/*
 * Local cache of an order's details, stored as a JSON object of separate string sections plus
 * local party names. Serialize writes every key, with unset values as JSON null under default
 * serializer options, so TryParse always recognizes its output. TryParse rebuilds the sections
 * only when one of its recognized keys is present. Any other non-empty text, including invalid
 * JSON, is kept whole as General.
 */
using System.Text.Json;

namespace QualaTec.Core.Orders;

/// <summary>
/// Local snapshot of Details rendering.
/// JSON stores separate sections.
/// </summary>
public sealed class OrderCachePayload
{
    public string? General { get; init; }
    public string? Common { get; init; }
    public string? Places { get; init; }
    public string? Delivery { get; init; }
    public string? Details { get; init; }
    public string? IssueMethodPreview { get; init; }

    /// <summary>
    /// Local-only party names for an explicitly opened order.
    /// They help when the official calc has no labeled party or sender metadata is unavailable.
    /// </summary>
    public string? LocalSenderName { get; init; }

    public string? LocalSenderPhone { get; init; }
    public string? LocalReceiverName { get; init; }
    public string? LocalReceiverPhone { get; init; }

    /// <summary>
    /// Only Common, General and the two local names count here; Places, Delivery, Details and the
    /// phones alone do not make HasDetails true.
    /// </summary>
    public bool HasDetails => !string.IsNullOrWhiteSpace(Common) || !string.IsNullOrWhiteSpace(General)
                             || !string.IsNullOrWhiteSpace(LocalReceiverName)
                             || !string.IsNullOrWhiteSpace(LocalSenderName);

    /// <summary>True when the local snapshot already has normalized local party labels.</summary>
    public bool HasLocalParties => !string.IsNullOrWhiteSpace(LocalSenderName)
                                || !string.IsNullOrWhiteSpace(LocalReceiverName)
                                || !string.IsNullOrWhiteSpace(LocalSenderPhone)
                                || !string.IsNullOrWhiteSpace(LocalReceiverPhone);

    /// <summary>
    /// The anonymous type's member names become the camelCase keys that TryParse looks for.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(new
    {
        general = General,
        common = Common,
        places = Places,
        delivery = Delivery,
        details = Details,
        issueMethodPreview = IssueMethodPreview,
        localSenderName = LocalSenderName,
        localSenderPhone = LocalSenderPhone,
        localReceiverName = LocalReceiverName,
        localReceiverPhone = LocalReceiverPhone
    });

    /// <summary>Returns null for empty content; anything that is not our sectioned JSON is kept as General.</summary>
    public static OrderCachePayload? TryParse(string? json)
    {
        // Only an exact "{}" and blank input give null; "{ }" with a space goes on and becomes
        // General text.
        if (string.IsNullOrWhiteSpace(json) || json == "{}")
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // "general" and "issueMethodPreview" alone do not qualify, so {"general":"x"} is kept
            // whole as General text rather than yielding "x".
            if (root.ValueKind == JsonValueKind.Object
                && (root.TryGetProperty("common", out _)
                    || root.TryGetProperty("places", out _)
                    || root.TryGetProperty("delivery", out _)
                    || root.TryGetProperty("details", out _)
                    || root.TryGetProperty("localSenderName", out _)
                    || root.TryGetProperty("localReceiverName", out _)
                    || root.TryGetProperty("localSenderPhone", out _)
                    || root.TryGetProperty("localReceiverPhone", out _)))
            {
                // Each section is read independently, so a missing or non-string key leaves only
                // that member null.
                return new OrderCachePayload
                {
                    General = TryGetString(root, "general"),
                    Common = TryGetString(root, "common"),
                    Places = TryGetString(root, "places"),
                    Delivery = TryGetString(root, "delivery"),
                    Details = TryGetString(root, "details"),
                    IssueMethodPreview = TryGetString(root, "issueMethodPreview"),
                    LocalSenderName = TryGetString(root, "localSenderName"),
                    LocalSenderPhone = TryGetString(root, "localSenderPhone"),
                    LocalReceiverName = TryGetString(root, "localReceiverName"),
                    LocalReceiverPhone = TryGetString(root, "localReceiverPhone")
                };
            }
        }
        catch
        {
            // Plain text (e.g. "Приёмка. Сделано … Ответ API …") is kept as is.
        }

        // Reached both for invalid JSON and for JSON without any recognized key; the original
        // string is stored as is, untrimmed.
        return new OrderCachePayload { General = json };
    }

    /// <summary>
    /// Returns null for a missing key and for any value that is not a JSON string, such as a
    /// number, null or a nested object.
    /// </summary>
    private static string? TryGetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
            return null;
        return property.GetString();
    }
}
