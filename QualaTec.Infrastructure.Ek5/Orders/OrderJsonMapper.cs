/*
 * Converts a gateway order JSON element into an OrderSummary and a cache payload, and rebuilds
 * summaries from cache rows. ToPayload keeps the raw order text in Details, so FromCache can rerun
 * ToSummary on it and then override the status from the row and the issue method from the preview
 * saved in the payload. Rows without Details fall back to the row columns and the locally saved
 * names and phones. Optional fields are read through the tolerant Str, while number and
 * status.name are read strictly.
 */
using System.Globalization;
using System.Text.Json;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db.Entities;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>
/// Заказ из ответа backend-gw (v5/order, журнал заказов) → <see cref="OrderSummary"/> и разделы
/// <see cref="OrderCachePayload"/>; сам ответ хранится в разделе details, из него же читается кэш.
/// </summary>
internal static class OrderJsonMapper
{
    public static OrderSummary ToSummary(JsonElement order, DateTime? fetchedAt = null)
    {
        // status.name and number are required: a missing property throws KeyNotFoundException and
        // a non-string value throws InvalidOperationException, unlike the optional fields read
        // through Str.
        var status = order.GetProperty("status").GetProperty("name").GetString() ?? string.Empty;
        // A missing or non-array places counts as 0 and is raised to 1 below, so every summary
        // shows at least one place.
        var places = order.TryGetProperty("places", out var p) && p.ValueKind == JsonValueKind.Array ? p.GetArrayLength() : 0;
        // Non-string entries are dropped, and an empty list leaves HandlingFeatures null.
        var features = order.TryGetProperty("deliveryFeatures", out var f) && f.ValueKind == JsonValueKind.Array
            ? f.EnumerateArray().Select(x => x.GetString()).OfType<string>().ToList()
            : [];
        return new OrderSummary
        {
            OrderNumber = order.GetProperty("number").GetString()!,
            Barcode = Str(order, "barcode"),
            Status = status,
            RecipientMasked = Str(order, "receiver", "name"),
            RecipientPhone = Str(order, "receiver", "phone"),
            SenderMasked = Str(order, "sender", "name"),
            SenderPhone = Str(order, "sender", "phone"),
            AmountDue = order.TryGetProperty("amountDue", out var due) && due.ValueKind == JsonValueKind.Number ? due.GetDecimal() : null,
            PlacesCount = Math.Max(1, places),
            Shelf = Str(order, "shelf"),
            Placement = Str(order, "placement"),
            SenderLocation = Str(order, "sender", "location") ?? Str(order, "sender", "city"),
            ReceiverLocation = Str(order, "receiver", "location") ?? Str(order, "receiver", "city"),
            OfficeCode = Str(order, "officeCode"),
            ScheduledDeliveryDate = Str(order, "plannedDeliveryDate"),
            ResponsibleForDeliveryOffice = Str(order, "responsibleOffice"),
            HandlingFeatures = features.Count > 0 ? new OrderHandlingFeatures { Delivery = features } : null,
            IsReady = WarehouseOrderStatusRules.IsReadyForIssue(status),
            FetchedAt = fetchedAt ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// The summary supplies General, Delivery, the issue-method preview and the local names, while
    /// the order element supplies tariff, cities, places and the raw Details.
    /// </summary>
    public static OrderCachePayload ToPayload(JsonElement order, OrderSummary summary)
    {
        // Each place becomes a line "barcode — weight кг" with at most two decimals, so 1.5 stays
        // 1.5 and 2.000 becomes 2; a place without weightKg throws.
        var places = order.TryGetProperty("places", out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Select(x => $"{Str(x, "barcode")} — {x.GetProperty("weightKg").GetDecimal().ToString("0.##", CultureInfo.InvariantCulture)} кг").ToList()
            : [];
        return new OrderCachePayload
        {
            General = $"Заказ {summary.OrderNumber} · {summary.Status}",
            Common = $"{Str(order, "tariff")} · {Str(order, "sender", "city")} → {Str(order, "receiver", "city")}",
            Places = string.Join("\n", places),
            Delivery = summary.Placement,
            Details = order.GetRawText(),
            IssueMethodPreview = summary.ExpectedIssueMethod?.ToString(),
            LocalSenderName = summary.SenderMasked,
            LocalSenderPhone = summary.SenderPhone,
            LocalReceiverName = summary.RecipientMasked,
            LocalReceiverPhone = summary.RecipientPhone
        };
    }

    /// <summary>Способ выдачи, сохранённый в кэше при синхронизации склада (issueMethodPreview).</summary>
    public static IssueMethod? IssueMethodOf(OrderCacheEntity? row) =>
        row is null ? null : IssueMethodClassifier.TryParsePreview(OrderCachePayload.TryParse(row.PayloadJson)?.IssueMethodPreview);

    /// <summary>Строка кэша: из сохранённого ответа (details), иначе из колонок и локальных имён.</summary>
    public static OrderSummary FromCache(OrderCacheEntity row)
    {
        var payload = OrderCachePayload.TryParse(row.PayloadJson);
        // When the raw reply is saved it is the main source, and only status, issue method and
        // FetchedAt come from the row.
        if (payload?.Details is { } details)
        {
            // The status column is newer than the saved reply once the order has been issued here.
            using var document = JsonDocument.Parse(details);
            // A null Status column replaces the saved status with an empty string.
            return ToSummary(document.RootElement, row.FetchedAt).WithStatus(row.Status ?? string.Empty).WithExpectedIssueMethod(IssueMethodOf(row));
        }

        // Without Details, the recipient name prefers the row column over the locally saved name,
        // while sender data comes only from the payload.
        return new OrderSummary
        {
            OrderNumber = row.OrderNumber,
            Barcode = row.Barcode,
            Status = row.Status ?? string.Empty,
            RecipientMasked = row.RecipientMasked ?? payload?.LocalReceiverName,
            RecipientPhone = payload?.LocalReceiverPhone,
            SenderMasked = payload?.LocalSenderName,
            SenderPhone = payload?.LocalSenderPhone,
            AmountDue = row.AmountDue,
            PlacesCount = row.PlacesCount,
            Shelf = row.Shelf,
            Placement = row.Placement,
            OfficeCode = row.OfficeCode,
            IsReady = row.IsReady,
            ExpectedIssueMethod = IssueMethodOf(row),
            FetchedAt = row.FetchedAt
        };
    }

    /// <summary>
    /// Walks nested properties one name at a time; a non-object step or a missing name gives null,
    /// and the final value must be a JSON string, so numbers and nulls also give null. For example,
    /// Str(order, "receiver", "city") returns null when receiver is a string.
    /// </summary>
    private static string? Str(JsonElement element, params string[] path)
    {
        foreach (var name in path)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element))
                return null;
        }

        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }
}
