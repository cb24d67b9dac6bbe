/*
 * Maps a calculation request onto the body the gateway expects, with the mode nested as an object
 * holding its code, and posts it. The reply deserializes straight into OrderCalculationResult.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>
/// Стоимость по тарифу: POST <c>calc/calculate/tariff</c> — доставка, страховка от объявленной
/// стоимости, обязательный короб, дополнительные услуги и итог.
/// </summary>
public sealed class OrderCalculationService(IEk5GatewayClient gateway) : IOrderCalculationService
{
    /// <summary>
    /// With the web defaults this is serialized as mode: { code: ... }.
    /// </summary>
    private sealed record ModeBody(string Code);

    private sealed record CalculateBody(
        string Type, ModeBody Mode, decimal WeightKg, decimal LengthCm, decimal WidthCm, decimal HeightCm,
        string SenderCityUuid, string? SenderOfficeUuid, string ReceiverCityUuid, decimal? DeclaredCost,
        IReadOnlyList<string> AdditionalServiceAliases, IReadOnlyList<OrderAdditionalServiceSelection> AdditionalServices);

    public async Task<OrderCalculationResult> CalculateAsync(OrderCalculationRequest request, CancellationToken ct = default)
    {
        var result = await gateway.PostAsync<CalculateBody, OrderCalculationResult>(
            "calc/calculate/tariff",
            new CalculateBody(
                request.TariffTypeCode, new ModeBody(request.CalcMode), request.WeightKg, request.LengthCm, request.WidthCm,
                request.HeightCm, request.SenderCityUuid, request.SenderOfficeUuid, request.ReceiverCityUuid, request.DeclaredCost,
                request.AdditionalServiceAliases, request.AdditionalServices),
            ct);
        // An empty reply gives a default result instead of null, so callers always get an object.
        return result ?? new OrderCalculationResult();
    }
}
