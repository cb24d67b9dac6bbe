/*
 * Classifies warehouse order statuses by name and turns them into UI hints, tooltips and cache
 * decisions. All name checks are case-insensitive and build on each other. Ready-for-issue,
 * courier assembly and out-for-delivery are the base tests, and the courier-badge and issuable
 * checks combine them. The attention and cache-membership checks also rely on
 * WarehouseJournalFilters.IsAtWarehouse. The hint and tooltip methods test cases in a fixed order,
 * so the first match decides the text.
 */
namespace QualaTec.Core.Orders;

public static class WarehouseOrderStatusRules
{
    public const string ReadyForIssueStatus = "Принято в оф.-получателе до востребования";
    public const string CourierAssemblyStatus = "Принято в оф.-доставки";
    public const string OutForDeliveryStatus = "Выдано на доставку";

    /// <summary>
    /// Returned by GetCardToolTip for ready-for-issue orders.
    /// </summary>
    public const string ReadyLegendToolTip =
        "Готов к выдаче клиенту.\n" +
        "Статус: «" + ReadyForIssueStatus + "».";

    public const string AttentionLegendToolTip =
        "На складе, но ещё не «до востребования» — нужен разбор.\n" +
        "Типичные статусы:\n" +
        "• Встречено в оф.-получателе — завершить приёмку или передать дальше\n" +
        "• Принято в оф.-доставки — выдать в офисе или собрать курьера\n" +
        "• Выдано / Выдан на доставку — у курьера, возможно вернётся";

    // Варианты названия статуса «выдано на доставку» (код 19).
    public static readonly string[] OutForDeliveryStatusNames =
    [
        "Выдано на доставку",
        "Выдан на доставку",
        "Issued for delivery"
    ];

    // Дополнительные статусы журнала:
    // — 18 «Принято в оф.-доставки»;
    // — 19 «Выдано на доставку» / «Выдан на доставку».
    public static readonly string[] ExtraJournalStatusNames =
    [
        "Принято в оф.-доставки",
        OutForDeliveryStatus,
        "Выдан на доставку"
    ];

    // Коды статусов журнала по их названию.
    public static readonly IReadOnlyDictionary<string, string> KnownJournalStatusCodes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Принято в оф.-доставки"] = "18",
            ["Выдано на доставку"] = "19",
            ["Выдан на доставку"] = "19"
        };

    public static bool IsReadyForIssue(string? status) =>
        !string.IsNullOrWhiteSpace(status)
        && status.Equals(ReadyForIssueStatus, StringComparison.OrdinalIgnoreCase);

    public static bool IsCourierAssembly(string? status) =>
        !string.IsNullOrWhiteSpace(status)
        && status.Equals(CourierAssemblyStatus, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares the status against every spelling in OutForDeliveryStatusNames, so both Russian
    /// spellings and the English name count.
    /// </summary>
    public static bool IsOutForDelivery(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return false;
        }

        foreach (var name in OutForDeliveryStatusNames)
        {
            if (name.Equals(status, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Курьерский бейдж — только «Принято в оф.-доставки» (код 18) и «Выдано на доставку» (код 19).</summary>
    public static bool CountsTowardCourierBadge(string? status) =>
        IsCourierAssembly(status) || IsOutForDelivery(status);

    /// <summary>
    /// Only ready-for-issue and courier-assembly statuses are issuable, so out-for-delivery orders
    /// are not.
    /// </summary>
    public static bool IsIssuableStatus(string? status) =>
        IsReadyForIssue(status) || IsCourierAssembly(status);

    /// <summary>
    /// В кэш «Мой склад» попадают заказы на складе: курьерские статусы (18 / 19) — независимо от офиса,
    /// остальные — только если заказ относится к текущему пункту (OfficeOrderMatcher).
    /// </summary>
    public static bool BelongsToWarehouseCache(
        string? status,
        string? placement,
        string? orderOfficeCode,
        string? currentOfficeCode)
    {
        // The order must first be at the warehouse, and this test also excludes final statuses.
        if (!WarehouseJournalFilters.IsAtWarehouse(status))
        {
            return false;
        }

        // Courier statuses skip the office check. Example: «Выдан на доставку» is cached even when
        // the order's office differs from the current one.
        if (CountsTowardCourierBadge(status))
        {
            return true;
        }

        return OfficeOrderMatcher.IsAtOffice(placement, orderOfficeCode, currentOfficeCode);
    }

    /// <summary>
    /// Every warehouse status except ready-for-issue needs attention, courier statuses included.
    /// </summary>
    public static bool RequiresAttention(string? status) =>
        WarehouseJournalFilters.IsAtWarehouse(status)
        && !IsReadyForIssue(status);

    public static string GetStatusHint(string? status)
    {
        if (IsReadyForIssue(status))
        {
            return "Готов к выдаче клиенту";
        }

        if (IsCourierAssembly(status))
        {
            return "Можно выдать клиенту в офисе или собрать курьера";
        }

        if (IsOutForDelivery(status))
        {
            return "У курьера на доставке — возможно вернётся";
        }

        // Checked after the three known statuses, whose tests already reject blanks, and before
        // the string comparisons below, which need a non-null status.
        if (string.IsNullOrWhiteSpace(status))
        {
            return "Статус неизвестен";
        }

        if (status.Equals("Встречено в оф.-получателе", StringComparison.OrdinalIgnoreCase)
            || status.Equals("Поступил в ПВЗ", StringComparison.OrdinalIgnoreCase))
        {
            return "Ещё не принят до востребования — завершите приёмку в ЭК5 или передайте курьеру / перевозчику";
        }

        return $"Требует внимания: статус «{status}» (не «до востребования» — разберите заказ на ПВЗ)";
    }

    /// <summary>
    /// Example: a blank or non-warehouse status is neither ready nor in need of attention, so it
    /// falls through to GetStatusHint, and a blank status gets «Статус неизвестен».
    /// </summary>
    public static string GetCardToolTip(string? status)
    {
        if (IsReadyForIssue(status))
        {
            return ReadyLegendToolTip;
        }

        if (RequiresAttention(status))
        {
            return GetAttentionBadgeToolTip(status);
        }

        return GetStatusHint(status);
    }

    public static string GetAttentionBadgeToolTip(string? status)
    {
        // A status that needs no attention gets an empty string rather than a hint.
        if (!RequiresAttention(status))
        {
            return string.Empty;
        }

        return $"Внимание: {GetStatusHint(status)}\n\n" +
               "Бейдж горит для всех статусов на складе, кроме «Принято в оф.-получателе до востребования».";
    }
}
