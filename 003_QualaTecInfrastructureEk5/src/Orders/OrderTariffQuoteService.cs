using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>Тарифы маршрута с ценой и сроком: backend-gw <c>auto-order-task/task/quoteBatch</c>.</summary>
public sealed class OrderTariffQuoteService(IEk5GatewayClient gateway) : IOrderTariffQuoteService
{
    private sealed record QuoteDto(
        string Code, string Name, string ModeCode, string ModeName, string? GeneralServiceId, decimal Cost,
        int? DurationMin, int? DurationMax, string? TransportType, string? CalcMode, bool? IsToDoor);

    private sealed record QuoteBatchResponse(List<QuoteDto>? Tariffs);

    public async Task<IReadOnlyList<OrderTariffQuoteOption>> GetAvailableTariffsAsync(
        OrderTariffQuoteRequest request,
        CancellationToken ct = default)
    {
        var response = await gateway.PostAsync<OrderTariffQuoteRequest, QuoteBatchResponse>("auto-order-task/task/quoteBatch", request, ct);
        return (response?.Tariffs ?? [])
            .Select(q => new OrderTariffQuoteOption
            {
                Code = q.Code,
                Name = q.Name,
                ModeCode = q.ModeCode,
                ModeName = q.ModeName,
                GeneralServiceId = q.GeneralServiceId,
                Cost = q.Cost,
                DurationMin = q.DurationMin,
                DurationMax = q.DurationMax,
                TransportType = q.TransportType,
                CalcMode = q.CalcMode,
                QuoteIsToDoorFromApi = q.IsToDoor,
            })
            .ToList();
    }
}
