/*
 * Issues an order in two steps: it posts order/issue to the gateway, then updates the matching
 * local cache row. The status from the reply, or "Вручен" when it is absent, goes into both the
 * cache row and the success message. A gateway error returns an IssueOrderResult with an error
 * message and leaves the cache untouched.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>
/// Выдача заказа через backend-gw (order/issue). Отказ ЭК5 (не оплачен, код не подтверждён, другой офис)
/// возвращается в <see cref="IssueOrderResult.ErrorMessage"/>; после выдачи строка кэша получает новый статус.
/// </summary>
public sealed class IssueService(
    IEk5GatewayClient gateway,
    IEk5AuthService auth,
    IDbContextFactory<QualaTecDbContext> dbContextFactory,
    ITrainingModeContext trainingMode) : IIssueService
{
    public async Task<IssueOrderResult> IssueAsync(OrderSummary order, CancellationToken ct = default)
    {
        string status;
        try
        {
            var json = await gateway.PostRawAsync("order/issue", JsonSerializer.Serialize(new { orderNumber = order.OrderNumber }), ct);
            using var document = JsonDocument.Parse(json ?? "{}");
            // A missing status property and a JSON null both fall back to the same default text.
            status = document.RootElement.TryGetProperty("status", out var s) ? s.GetString() ?? "Вручен" : "Вручен";
        }
        catch (GatewayClientException ex)
        {
            // The alert text from the parser is preferred; otherwise the message names the order
            // and the HTTP code.
            return new IssueOrderResult
            {
                ErrorMessage = TorrirelCodeResponseParser.TryGetAlertMessage(ex.ResponseBody ?? string.Empty)
                               ?? $"ЭК5 не выдал заказ {order.OrderNumber} (код {(int?)ex.StatusCode})"
            };
        }

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        // The row is updated only when a user with an office is resolved and the order exists in
        // that scope, and it is then marked not ready, not at the office and off its shelf;
        // otherwise the issue still counts as a success.
        if (await OfficeScope.ResolveAsync(db, auth, trainingMode, ct) is { } scope
            && await OrderService.FindRowAsync(db, scope, order.OrderNumber, ct) is { } row)
        {
            (row.Status, row.IsReady, row.IsAtOffice, row.Shelf) = (status, false, false, null);
            await db.SaveChangesAsync(ct);
        }

        return new IssueOrderResult { Success = true, Message = $"Заказ {order.OrderNumber} выдан ({status})" };
    }
}
