/*
 * Creates a sender's order. Payer rules are checked locally first; then the request is mapped to
 * one flat body with phones reduced to national digits and the resolved payer fields, and the body
 * is posted. A reply without an order number, or a gateway error carrying alerts, becomes a failed
 * OrderCreateResult, while other gateway errors propagate.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>
/// Создание заказа отправителя в ЭК5 (POST <c>order/create</c>): новый номер или тексты отказа ЭК5.
/// </summary>
public sealed class OrderCreateService(IEk5GatewayClient gateway) : IOrderCreateService
{
    private sealed record CreateBody(
        string TariffTypeCode, string SenderCityUuid, string SenderOfficeUuid, string ReceiverCityUuid,
        string? SenderContragentId, string SenderName, string SenderPhone, string? SenderPassportSeries, string? SenderPassportNumber,
        string? ReceiverContragentId, string ReceiverName, string ReceiverPhone, bool ReceiverToDoor, string? ReceiverDoorAddress,
        string? ReceiverOfficeUuid, string? Note, string PayerType, string? PayerContragentId, string? PayerContractId,
        decimal WeightKg, decimal LengthCm, decimal WidthCm, decimal HeightCm, decimal? DeclaredCost, string PackageDescription,
        IReadOnlyList<OrderAdditionalServiceSelection> AdditionalServices);

    /// <summary>
    /// Only these two reply fields are read; anything else in the reply is ignored.
    /// </summary>
    private sealed record CreateResponse(string? OrderNumber, string? OrderUuid);

    /// <summary>
    /// The payer is resolved first (<see cref="OrderPayerRules.TryResolveForCreate"/>): an unsupported
    /// payer or a sender not picked from the list fails without a request.
    /// </summary>
    public async Task<OrderCreateResult> CreateAsync(OrderCreateRequest request, CancellationToken ct = default)
    {
        // The resolved payer type, contractor and contract replace the request's own payer values
        // in the body, and payerError becomes the failure message.
        if (!OrderPayerRules.TryResolveForCreate(
                request.PayerKind, request.SenderContragentId, request.ReceiverContragentId, request.PayerContractId,
                out var payerType, out var payerContragentId, out var payerContractId, out var payerError))
            return new OrderCreateResult { Success = false, Message = payerError };

        // Both phones go as national digits through RussianPhoneInput; every other field is passed
        // through as given.
        var body = new CreateBody(
            request.TariffTypeCode, request.SenderCityUuid, request.SenderOfficeUuid, request.ReceiverCityUuid,
            request.SenderContragentId, request.SenderName, RussianPhoneInput.ExtractNationalDigits(request.SenderPhoneDigits),
            request.SenderPassportSeries, request.SenderPassportNumber, request.ReceiverContragentId, request.ReceiverName,
            RussianPhoneInput.ExtractNationalDigits(request.ReceiverPhoneDigits), request.ReceiverToDoor, request.ReceiverDoorAddress,
            request.ReceiverOfficeUuid, request.Note, payerType, payerContragentId, payerContractId, request.WeightKg,
            request.LengthCm, request.WidthCm, request.HeightCm, request.DeclaredCost, request.PackageDescription,
            request.AdditionalServices);
        try
        {
            var created = await gateway.PostAsync<CreateBody, CreateResponse>("order/create", body, ct);
            // A null reply and a blank number both count as failure; OrderUuid is not checked and
            // can be null in a successful result.
            return string.IsNullOrWhiteSpace(created?.OrderNumber)
                ? new OrderCreateResult { Success = false, Message = "ЭК5 не вернул номер заказа" }
                : new OrderCreateResult
                {
                    Success = true,
                    OrderNumber = created.OrderNumber,
                    OrderId = created.OrderUuid,
                    Message = $"Заказ {created.OrderNumber} создан",
                };
        }
        catch (GatewayClientException ex) when (Ek5Alerts.Read(ex.ResponseBody) is { Count: > 0 } alerts)
        {
            // All alerts are kept in Alerts, and the first one becomes the summary Message.
            return new OrderCreateResult { Success = false, Message = alerts[0], Alerts = alerts };
        }
    }
}
