/*
 * Turns gateway JSON responses about handing over an order by confirmation code into result
 * objects. Each public method parses one response string with JsonDocument and reads it through
 * the shared private helpers. Those helpers treat missing or wrongly typed properties as absent
 * instead of throwing. Alerts of type "danger" or "error" are read the same way in several
 * methods: the first such alert decides failure. Only TryGetAlertMessage catches malformed JSON;
 * the other methods let JsonException propagate to the caller.
 */
using System.Text.Json;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

internal static class TorrirelCodeResponseParser
{
    /// <summary>
    /// Code confirmation is allowed only when all three hold: at least one contact has a non-blank
    /// phone, the code type is non-blank, and no message is blocking. For example, a valid phone
    /// and code type with one DANGER message that has info=false gives CanConfirmByCode false.
    /// </summary>
    public static TorrirelCodeConfirmInfo ParseContactsToConfirm(string orderNumber, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var contacts = ParseContacts(root);
        var messages = ParseMessages(root);
        var codeType = TryGetString(root, "torrirelCodeType");
        var torrirelIdUser = TryGetString(root, "torrirelIdUser");
        var hasContact = contacts.Any(c => !string.IsNullOrWhiteSpace(c.PhoneNumber));
        var hasBlockingMessage = messages.Any(IsBlockingMessage);
        var canConfirm = hasContact
                         && !string.IsNullOrWhiteSpace(codeType)
                         && !hasBlockingMessage;

        // The first info message with text wins as the hint; the fixed hint is used only when
        // nothing else supplies one and confirmation is possible; otherwise the hint is null.
        var hint = messages.FirstOrDefault(x => x.Info && !string.IsNullOrWhiteSpace(x.Message))?.Message
                   ?? (canConfirm ? "Доступна выдача по коду TORRIREL ID" : null);

        return new TorrirelCodeConfirmInfo
        {
            OrderNumber = TryGetString(root, "orderNumber") ?? orderNumber,
            TorrirelCodeType = codeType,
            TorrirelIdUser = torrirelIdUser,
            Contacts = contacts,
            Messages = messages,
            CanConfirmByCode = canConfirm,
            HintMessage = hint,
        };
    }

    public static TorrirelCodeActivationInfo ParseCodeActivation(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Either property name counts, and only a JSON true sets it: "isVerified":"true" as a
        // string leaves it false.
        var verified = (root.TryGetProperty("isVerified", out var isVerified) && isVerified.ValueKind == JsonValueKind.True)
                       || (root.TryGetProperty("verified", out var verifiedAlt) && verifiedAlt.ValueKind == JsonValueKind.True);
        string? phone = null;
        int? left = null;
        // activationCode can be an object carrying phoneNumber and leftTime, or a bare string that
        // is taken as the phone. Any other kind leaves both values null.
        if (root.TryGetProperty("activationCode", out var ac))
        {
            if (ac.ValueKind == JsonValueKind.Object)
            {
                phone = TryGetString(ac, "phoneNumber");
                if (ac.TryGetProperty("leftTime", out var lt) && lt.ValueKind == JsonValueKind.Number)
                    left = lt.GetInt32();
            }
            else if (ac.ValueKind == JsonValueKind.String)
            {
                phone = ac.GetString();
            }
        }

        return new TorrirelCodeActivationInfo { IsVerified = verified, PhoneNumber = phone, LeftTimeSeconds = left };
    }

    public static TorrirelCodeGenerateResult ParseGenerateCode(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A danger or error alert takes precedence over every other field, so a failed result
        // carries no message id or timeout.
        if (ParseFirstDangerAlert(root) is { } danger)
        {
            return new TorrirelCodeGenerateResult
            {
                Success = false,
                ErrorMessage = danger.Message,
                AlreadySentToday = danger.ErrorCode?.Equals("no_unique_hash", StringComparison.OrdinalIgnoreCase) == true,
            };
        }

        var resendTimeout = ParseResendTimeoutObject(root);
        var status = TryGetString(root, "status");
        var channel = TryGetString(root, "channel");
        var messenger = TryGetString(root, "messenger");

        return new TorrirelCodeGenerateResult
        {
            Success = true,
            Message = BuildCodeDeliveryMessage(status, channel, messenger),
            MessageId = TryGetString(root, "messageId"),
            ResendTimeoutSeconds = resendTimeout?.SecondsLeft,
            IsResendAvailable = resendTimeout?.IsResendAvailable ?? true,
        };
    }

    public static TorrirelCodeResendTimeoutInfo? ParseResendTimeout(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // Never returns null: with no timeout data it returns a default-constructed info object.
        return ParseResendTimeoutObject(doc.RootElement) ?? new TorrirelCodeResendTimeoutInfo();
    }

    public static string? TryGetAlertMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return ParseFirstDangerAlert(doc.RootElement)?.Message;
        }
        catch (JsonException)
        {
            // Malformed JSON means "no alert" here, so callers can use this on any error body.
            return null;
        }
    }

    public static TorrirelCodeVerifyResult ParseVerifyCode(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Checks run in a fixed order: alerts, then isVerified, then verified. Only an explicit
        // false fails. For example, {"isVerified":true,"verified":false} is invalid, while {} is
        // valid.
        if (root.TryGetProperty("alerts", out var alerts) && alerts.ValueKind == JsonValueKind.Array)
        {
            foreach (var alert in alerts.EnumerateArray())
            {
                var type = TryGetString(alert, "type");
                if (type?.Equals("danger", StringComparison.OrdinalIgnoreCase) != true
                    && type?.Equals("error", StringComparison.OrdinalIgnoreCase) != true)
                    continue;

                return new TorrirelCodeVerifyResult
                {
                    IsValid = false,
                    ErrorMessage = TryGetString(alert, "msg") ?? "Введён неверный код"
                };
            }
        }

        if (root.TryGetProperty("isVerified", out var isVerified) && isVerified.ValueKind == JsonValueKind.False)
        {
            return new TorrirelCodeVerifyResult { IsValid = false, ErrorMessage = "Введён неверный код" };
        }

        if (root.TryGetProperty("verified", out var verified) && verified.ValueKind == JsonValueKind.False)
        {
            return new TorrirelCodeVerifyResult { IsValid = false, ErrorMessage = "Введён неверный код" };
        }

        return new TorrirelCodeVerifyResult { IsValid = true };
    }

    private static List<TorrirelCodeContact> ParseContacts(JsonElement root)
    {
        // A missing or non-array property yields an empty list rather than null, so callers can
        // run Any on it directly.
        if (!root.TryGetProperty("contacts", out var contacts) || contacts.ValueKind != JsonValueKind.Array)
            return [];

        var result = new List<TorrirelCodeContact>();
        foreach (var c in contacts.EnumerateArray())
        {
            result.Add(new TorrirelCodeContact
            {
                FullName = TryGetString(c, "fullName"),
                PhoneNumber = TryGetString(c, "phoneNumber"),
            });
        }

        return result;
    }

    private static List<TorrirelCodeMessage> ParseMessages(JsonElement root)
    {
        if (!root.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
            return [];

        var result = new List<TorrirelCodeMessage>();
        foreach (var m in messages.EnumerateArray())
        {
            result.Add(new TorrirelCodeMessage
            {
                Code = TryGetString(m, "code"),
                Message = TryGetString(m, "message"),
                Type = TryGetString(m, "type"),
                Info = m.TryGetProperty("info", out var info) && info.ValueKind == JsonValueKind.True,
            });
        }

        return result;
    }

    private static bool IsBlockingMessage(TorrirelCodeMessage message)
    {
        // The info flag overrides the type, so an info message typed DANGER does not block.
        if (message.Info)
            return false;

        return message.Type?.Equals("DANGER", StringComparison.OrdinalIgnoreCase) == true
               || message.Type?.Equals("ERROR", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Type matching ignores case. Alerts of any other type, or with no type, are skipped. The
    /// nullable tuple separates "no failing alert" (null) from a failing alert whose msg and
    /// errorCode are both missing.
    /// </summary>
    private static (string? Message, string? ErrorCode)? ParseFirstDangerAlert(JsonElement root)
    {
        if (!root.TryGetProperty("alerts", out var alerts) || alerts.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var alert in alerts.EnumerateArray())
        {
            var type = TryGetString(alert, "type");
            if (type?.Equals("danger", StringComparison.OrdinalIgnoreCase) != true
                && type?.Equals("error", StringComparison.OrdinalIgnoreCase) != true)
                continue;

            var message = TryGetString(alert, "msg");
            var errorCode = TryGetString(alert, "errorCode");
            return (message, errorCode);
        }

        return null;
    }

    private static TorrirelCodeResendTimeoutInfo? ParseResendTimeoutObject(JsonElement root)
    {
        // Two layouts are accepted: a nested resendTimeout object, or value and isAvailableResend
        // placed flat on the root.
        if (!root.TryGetProperty("resendTimeout", out var resend)
            || resend.ValueKind != JsonValueKind.Object)
        {
            // The flat layout is used only when value is a number. For example, {"value":30} gives
            // 30 seconds with resend unavailable, and {"value":"30"} gives null.
            if (root.TryGetProperty("value", out var valueOnly) && valueOnly.ValueKind == JsonValueKind.Number)
            {
                return new TorrirelCodeResendTimeoutInfo
                {
                    SecondsLeft = valueOnly.GetInt32(),
                    IsResendAvailable = root.TryGetProperty("isAvailableResend", out var availableOnly)
                                        && availableOnly.ValueKind == JsonValueKind.True,
                };
            }

            return null;
        }

        // Inside the nested object, a missing or non-numeric value becomes 0 seconds instead of
        // null.
        var seconds = resend.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetInt32()
            : 0;
        var available = resend.TryGetProperty("isAvailableResend", out var isAvailableResend)
                        && isAvailableResend.ValueKind == JsonValueKind.True;

        return new TorrirelCodeResendTimeoutInfo
        {
            SecondsLeft = seconds,
            IsResendAvailable = available,
        };
    }

    private static string BuildCodeDeliveryMessage(string? status, string? channel, string? messenger)
    {
        // The channel is checked before the status, and each comparison ignores case. MESSENGER
        // with any messenger other than TELEGRAM falls through to the status check, then to the
        // generic text.
        if (string.Equals(channel, "PUSH", StringComparison.OrdinalIgnoreCase))
            return "Код отправлен в приложение TORRIREL";

        if (string.Equals(channel, "SMS", StringComparison.OrdinalIgnoreCase))
            return "Код отправлен по SMS";

        if (string.Equals(channel, "MESSENGER", StringComparison.OrdinalIgnoreCase)
            && string.Equals(messenger, "TELEGRAM", StringComparison.OrdinalIgnoreCase))
        {
            return "Код отправлен в Telegram";
        }

        if (string.Equals(status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase))
            return "Код отправляется получателю...";

        return "Код подтверждения отправлен";
    }

    private static string? TryGetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return null;

        // Present but non-string values, such as numbers, booleans or JSON null, return null, just
        // as a missing property does.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
