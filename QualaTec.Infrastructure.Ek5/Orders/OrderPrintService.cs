/*
 * Requests print forms from the gateway. Each public method serializes its arguments as an
 * anonymous JSON object and posts it to a fixed path through PostAsync, which returns the PDF
 * bytes.
 */
using System.Text.Json;
using QualaTec.Core.Abstractions;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>PDF накладной (printDocuments.action) и этикетки со штрихкодом (print/barcode) через backend-gw.</summary>
public sealed class OrderPrintService(IEk5GatewayClient gateway) : IOrderPrintService
{
    public Task<byte[]> GetOrderWaybillPdfAsync(string orderNumber, string template = "tpl_russia", int copiesCount = 1, CancellationToken ct = default) =>
        PostAsync("printDocuments.action", new { orderNumber, template, copiesCount }, ct);

    public Task<byte[]> GetOrderBarcodePdfAsync(string orderNumber, string format = "A6", CancellationToken ct = default) =>
        PostAsync("print/barcode", new { orderNumber, format }, ct);

    private async Task<byte[]> PostAsync(string path, object body, CancellationToken ct)
    {
        var pdf = await gateway.PostBytesAsync(path, JsonSerializer.Serialize(body), ct);
        // A null or zero-length answer becomes InvalidOperationException, so callers always get a
        // non-empty array; the print cache prefetch catches this type and moves on.
        return pdf is { Length: > 0 } ? pdf : throw new InvalidOperationException("ЭК5 вернул пустую печатную форму");
    }
}
