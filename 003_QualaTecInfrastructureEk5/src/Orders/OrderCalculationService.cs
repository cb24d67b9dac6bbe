using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>
/// Стоимость по тарифу: POST <c>calc/calculate/tariff</c> — доставка, страховка от объявленной
/// стоимости, обязательный короб, дополнительные услуги и итог.
/// </summary>
public sealed class OrderCalculationService(IEk5GatewayClient gateway) : IOrderCalculationService
{
    private sealed record ModeBody(string Code);

    private sealed record CalculateBody(
        string Type, ModeBody Mode, decimal WeightKg, decimal LengthCm, decimal WidthCm, decimal HeightCm,
        string SenderCityUuid, string? SenderOfficeUuid, string ReceiverCityUuid, decimal? DeclaredCost,
        IReadOnlyList<string> AdditionalServiceAliases, IReadOnlyList<OrderAdditionalServiceSelection> AdditionalServices);

    private sealed record CalculateResponse(
        decimal? DeliveryCost, decimal? TotalCost, OrderInsuranceQuote? Insurance, OrderPackageBoxQuote? MandatoryBox,
        List<OrderAdditionalServiceOption>? AdditionalServices, List<OrderCalculationExtraLine>? ExtraLines);

    public async Task<OrderCalculationResult> CalculateAsync(OrderCalculationRequest request, CancellationToken ct = default)
    {
        var response = await gateway.PostAsync<CalculateBody, CalculateResponse>(
            "calc/calculate/tariff",
            new CalculateBody(
                request.TariffTypeCode, new ModeBody(request.CalcMode), request.WeightKg, request.LengthCm, request.WidthCm,
                request.HeightCm, request.SenderCityUuid, request.SenderOfficeUuid, request.ReceiverCityUuid, request.DeclaredCost,
                request.AdditionalServiceAliases, request.AdditionalServices),
            ct);
        if (response is null)
            return new OrderCalculationResult();

        return new OrderCalculationResult
        {
            DeliveryCost = response.DeliveryCost,
            TotalCost = response.TotalCost,
            Insurance = response.Insurance,
            MandatoryBox = response.MandatoryBox,
            // Insurance has its own quote; it is not offered again as an extra service.
            AdditionalServices = (response.AdditionalServices ?? [])
                .Where(s => !string.Equals(s.Code, "insurance", StringComparison.OrdinalIgnoreCase))
                .ToList(),
            ExtraLines = response.ExtraLines ?? [],
        };
    }
}
