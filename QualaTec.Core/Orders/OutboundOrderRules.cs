/*
 * Decides whether an order card opens in outbound mode for the sender's drop-off desk.
 * ResolvePolicy runs its checks in a fixed order: the status must be a sender-desk status, found
 * through IsCreatedStatus and marker substrings. Next, the user's office code must appear as a
 * whole word in the order's sender location or office code. Last, the payer must be the sender.
 * The first check that fails yields a disabled policy carrying its reason, and the revenue and
 * payment-collection helpers reuse the same office ownership test.
 */
using System.Text.RegularExpressions;

namespace QualaTec.Core.Orders;

/// <summary>
/// Правила карточки исходящего заказа (отправка на сдаточном пункте отправителя).
/// </summary>
public static class OutboundOrderRules
{
    /// <summary>
    /// Each name is compared whole, after trimming and ignoring case, so "created" matches but
    /// "Created at hub" does not.
    /// </summary>
    private static readonly string[] CreatedStatusNames = ["Создано", "Создан", "Created"];

    private const string SenderOfficeMarker = "отправител";
    private const string SenderOfficeShortMarker = "оф.-отправ";
    private const string AcceptedMarker = "Принят";
    private const string ReadyMarker = "Готов";
    private const string CreatedMarker = "создан";

    /// <summary>Стоковый статус «Создано» / «Создан» / «Created».</summary>
    public static bool IsCreatedStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
            return false;

        foreach (var created in CreatedStatusNames)
        {
            if (created.Equals(status.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>Статус отправления на сдаточном пункте отправителя (включая «Создано»).</summary>
    public static bool IsSenderOfficeDeskStatus(string? status)
    {
        // Created statuses pass before any marker test, so a bare "Создано" qualifies without
        // mentioning the sender office.
        if (IsCreatedStatus(status))
            return true;

        if (string.IsNullOrWhiteSpace(status))
            return false;

        var text = status.Trim();
        if (text.Contains("Accepted at sender", StringComparison.OrdinalIgnoreCase))
            return true;

        // Both conditions are needed. "Принят в офисе отправителя" has the sender marker and the
        // accepted marker, so it passes. "Принят на складе" lacks the office marker, so it fails.
        if (!(text.Contains(SenderOfficeMarker, StringComparison.OrdinalIgnoreCase) ||
              text.Contains(SenderOfficeShortMarker, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return text.Contains(AcceptedMarker, StringComparison.OrdinalIgnoreCase) ||
               text.Contains(ReadyMarker, StringComparison.OrdinalIgnoreCase) ||
               text.Contains(CreatedMarker, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Выручку получает офис отправителя, не только код пользователя.</summary>
    public static bool IsRevenueOwnerOffice(OrderSummary order, string? userOfficeCode) =>
        IsSenderOfficeOwnedByCurrentUser(order, userOfficeCode);

    /// <summary>
    /// Collecting the sender's payment is allowed exactly when the office ownership check passes.
    /// </summary>
    public static bool CanCollectSenderPayment(OrderSummary order, string? userOfficeCode) =>
        IsRevenueOwnerOffice(order, userOfficeCode);

    /// <summary>
    /// Whole-word match, ignoring case: an office code that is a prefix of another code does not
    /// match that longer location or office string.
    /// </summary>
    public static bool IsSenderOfficeOwnedByCurrentUser(OrderSummary order, string? userOfficeCode)
    {
        // A null order or a blank code returns false, so a user without an office code never owns
        // a sender office.
        if (order is null || string.IsNullOrWhiteSpace(userOfficeCode))
            return false;

        // Either field is enough, and SenderLocation is tried first.
        return MatchesOffice(order.SenderLocation, userOfficeCode) ||
               MatchesOffice(order.OfficeCode, userOfficeCode);
    }

    /// <summary>
    /// Карточка отправки при любом статусе сдаточного пункта. Схема — только плательщик «Отправитель».
    /// </summary>
    public static OutboundOrderPolicy ResolvePolicy(OrderSummary order, string? userOfficeCode, bool openedFromCreateOrder)
    {
        // Checks return the first failure reason, so an order with a foreign status reports the
        // status reason even when the office also differs.
        if (order is null)
            return Disabled("Order not loaded.");

        if (!IsSenderOfficeDeskStatus(order.Status))
            return Disabled("Outbound mode is for sender-office statuses.");

        if (!IsSenderOfficeOwnedByCurrentUser(order, userOfficeCode))
            return Disabled("Outbound mode only for own sender office.");

        // IsPayerAllowedForOutbound as written accepts Sender, so an order that passes the status
        // and office checks gets an enabled policy requiring the sender as payer.
        if (!IsPayerAllowedForOutbound(OrderPayerKind.Sender))
            return Disabled(OrderPayerRules.GetUnsupportedHint(OrderPayerKind.Sender));

        return new OutboundOrderPolicy(
            IsEnabled: true,
            RequiredPayerKind: OrderPayerKind.Sender);
    }

    public static bool ShouldUseOutboundCard(OrderSummary order, string? userOfficeCode, bool openedFromCreateOrder) =>
        ResolvePolicy(order, userOfficeCode, openedFromCreateOrder).IsEnabled;

    public static bool IsPayerAllowedForOutbound(OrderPayerKind kind) =>
        kind == OrderPayerKind.Sender;

    /// <summary>
    /// Disabled policies still name Sender as the required payer, so RequiredPayerKind has the same
    /// value whether or not the policy is enabled.
    /// </summary>
    private static OutboundOrderPolicy Disabled(string reason) =>
        new(IsEnabled: false, RequiredPayerKind: OrderPayerKind.Sender, BlockReason: reason);

    /// <summary>
    /// The code is trimmed and regex-escaped, and the lookarounds forbid a letter or digit directly
    /// before or after it. For example, code "MSK1" matches "MSK1 desk" and "msk1" but not "MSK12"
    /// or "AMSK1". The doubled braces produce \p{L} in the interpolated pattern.
    /// </summary>
    private static bool MatchesOffice(string? value, string userOfficeCode) =>
        !string.IsNullOrWhiteSpace(value) &&
        Regex.IsMatch(value, $@"(?<![\p{{L}}\d]){Regex.Escape(userOfficeCode.Trim())}(?![\p{{L}}\d])", RegexOptions.IgnoreCase);

    public sealed record OutboundOrderPolicy(
        bool IsEnabled,
        OrderPayerKind RequiredPayerKind,
        string? BlockReason = null);
}
