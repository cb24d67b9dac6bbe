/*
 * Sends receiving steps to the gateway: each method posts a small JSON object to its path through
 * PostAsync and returns nothing on success. A gateway error whose body carries an alert message is
 * rethrown as InvalidOperationException with that text and the original as its inner exception;
 * other errors pass through unchanged.
 */
using System.Text.Json;
using QualaTec.Core.Abstractions;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>
/// Приёмка на ПВЗ через backend-gw: грузоместо, одноместный заказ, затем полка.
/// Отказ ЭК5 — <see cref="InvalidOperationException"/> с его текстом.
/// </summary>
public sealed class ReceivingService(IEk5GatewayClient gateway) : IReceivingService
{
    public Task AcceptCargoPlaceAsync(string cargoPlaceId, CancellationToken ct = default) =>
        PostAsync("receiving/cargo-place/accept", new { cargoPlaceId }, ct);

    public Task AcceptSinglePlaceOrderAsync(string orderNumber, CancellationToken ct = default) =>
        PostAsync("receiving/order/accept", new { orderNumber }, ct);

    public Task RegisterOnShelfAsync(string acceptedReference, string shelfCode, CancellationToken ct = default) =>
        PostAsync("receiving/shelf", new { acceptedReference, shelfCode }, ct);

    private async Task PostAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            // The exception filter runs before unwinding: when no alert message can be read, the
            // GatewayClientException is not caught at all, and a null body is read as empty.
            await gateway.PostRawAsync(path, JsonSerializer.Serialize(body), ct);
        }
        catch (GatewayClientException ex) when (TorrirelCodeResponseParser.TryGetAlertMessage(ex.ResponseBody ?? string.Empty) is { } message)
        {
            throw new InvalidOperationException(message, ex);
        }
    }
}
