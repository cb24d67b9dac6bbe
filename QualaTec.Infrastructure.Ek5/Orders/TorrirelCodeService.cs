/*
 * Wraps the gateway's insales/validate methods for receiver codes. Each public method posts its
 * arguments to BasePath plus a method name and hands the raw JSON to TorrirelCodeResponseParser.
 * When PostAsync returns null, the lookups return null, while verify and generate return a result
 * carrying an error message. PostAsync turns a gateway error that has an alert message into its
 * body, so the parser sees the refusal as an ordinary answer.
 */
using System.Text.Json;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>Код получателя TORRIREL: backend-gw insales/validate/*, ответы читает <see cref="TorrirelCodeResponseParser"/>.</summary>
public sealed class TorrirelCodeService(IEk5GatewayClient gateway) : ITorrirelCodeService
{
    /// <summary>
    /// The trailing slash matters because method names are appended directly.
    /// </summary>
    private const string BasePath = "insales/validate/";

    /// <summary>
    /// Every method here sends codeSource, and each defaults it to RECEIVER.
    /// </summary>
    public async Task<TorrirelCodeConfirmInfo?> GetContactsToConfirmByCodeAsync(string orderNumber, string codeSource = "RECEIVER", CancellationToken ct = default) =>
        await PostAsync("get_contacts_to_confirm_by_code", new { orderNumber, codeSource }, ct) is { } json
            ? TorrirelCodeResponseParser.ParseContactsToConfirm(orderNumber, json)
            : null;

    public async Task<TorrirelCodeActivationInfo?> CheckCodeActivationAsync(string orderNumber, string codeSource = "RECEIVER", CancellationToken ct = default) =>
        await PostAsync("check_code_activation", new { orderNumber, codeSource }, ct) is { } json
            ? TorrirelCodeResponseParser.ParseCodeActivation(json)
            : null;

    /// <summary>
    /// Verification never returns null: a missing answer becomes a result whose ErrorMessage says
    /// the check failed.
    /// </summary>
    public async Task<TorrirelCodeVerifyResult> VerifyCodeAsync(string orderNumber, string verificationCode, string codeSource = "RECEIVER", CancellationToken ct = default) =>
        await PostAsync("verify_code", new { orderNumber, verificationCode, codeSource }, ct) is { } json
            ? TorrirelCodeResponseParser.ParseVerifyCode(json)
            : new TorrirelCodeVerifyResult { ErrorMessage = "Не удалось проверить код в ЭК5" };

    /// <summary>
    /// illegalPhoneNumber defaults to null, and that null is serialized into the body along with
    /// the other fields.
    /// </summary>
    public async Task<TorrirelCodeGenerateResult> GenerateCodeAsync(
        string orderNumber,
        string phoneNumber,
        string? illegalPhoneNumber = null,
        string codeSource = "RECEIVER",
        CancellationToken ct = default) =>
        await PostAsync("generate_code", new { orderNumber, phoneNumber, illegalPhoneNumber, codeSource }, ct) is { } json
            ? TorrirelCodeResponseParser.ParseGenerateCode(json)
            : new TorrirelCodeGenerateResult { ErrorMessage = "Не удалось отправить код: ЭК5 не ответил" };

    public async Task<TorrirelCodeResendTimeoutInfo?> CheckResendTimeoutAsync(string orderNumber, string codeSource = "RECEIVER", CancellationToken ct = default) =>
        await PostAsync("check_resend_code_timeout", new { orderNumber, codeSource }, ct) is { } json
            ? TorrirelCodeResponseParser.ParseResendTimeout(json)
            : null;

    /// <summary>Ответ с ошибкой, кроме 401, читается как тело с alerts; без тела — null.</summary>
    private async Task<string?> PostAsync(string method, object body, CancellationToken ct)
    {
        try
        {
            // A null body from the gateway also reaches the callers as no answer.
            return await gateway.PostRawAsync(BasePath + method, JsonSerializer.Serialize(body), ct);
        }
        catch (GatewayClientException ex)
        {
            // An error body without alerts, or no body at all, gives null; with alerts the whole
            // body is returned, not just the message.
            return TorrirelCodeResponseParser.TryGetAlertMessage(ex.ResponseBody ?? string.Empty) is null ? null : ex.ResponseBody;
        }
    }
}
