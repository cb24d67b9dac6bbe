/*
 * Looks up orders through the gateway's v5 order endpoint and mirrors each result into the orders
 * cache, keyed by office, training mode and order number. LoadDetailsAsync fetches and parses the
 * JSON, keeps the issue method already stored on the row, and upserts it with the order TTL.
 * FindByQueryAsync normalizes the query and falls back to the cached row when the gateway gives
 * nothing. Cache readers go through ReadRowAsync, which resolves the scope and hides expired rows.
 * Rows, FindRowAsync and Upsert are internal static so that the warehouse sync writes the same
 * table by the same rules.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Options;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db;
using QualaTec.Infrastructure.Db.Entities;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>
/// Поиск и детали заказа через backend-gw (v5/order) и локальный кэш orders_cache: по ПВЗ и режиму,
/// срок — <see cref="CacheOptions.OrderTtlMinutes"/>. Недоступный ЭК5 и «не найден» дают null;
/// истёкшая сессия — <see cref="UnauthorizedAccessException"/>.
/// </summary>
public sealed class OrderService(
    IEk5GatewayClient gateway,
    IEk5AuthService auth,
    IDbContextFactory<QualaTecDbContext> dbContextFactory,
    ITrainingModeContext trainingMode,
    IOptions<CacheOptions> cacheOptions) : IOrderService
{
    /// <summary>Номер или ШК «[CDK]…» (в том числе набранный сканером в русской раскладке); без ответа ЭК5 — из кэша.</summary>
    public async Task<OrderSummary?> FindByQueryAsync(string query, CancellationToken ct = default)
    {
        // The normalizer turns raw input such as a number or a scanned barcode into an order
        // number; an empty result means nothing usable was entered, so no request is sent.
        var orderNumber = OrderQueryNormalizer.Normalize(query).OrderNumber;
        if (orderNumber.Length == 0)
            return null;

        // The cache is consulted only when the gateway call produced null, and expired rows are
        // not returned from it.
        return await LoadDetailsAsync(orderNumber, ct) ?? await GetCachedAsync(orderNumber, ct);
    }

    public async Task<OrderSummary?> LoadDetailsAsync(string orderNumber, CancellationToken ct = default)
    {
        string? json;
        try
        {
            // The number is trimmed and URL-escaped so that spaces or reserved characters cannot
            // alter the query string.
            json = await gateway.GetRawAsync("v5/order?number=" + Uri.EscapeDataString(orderNumber.Trim()), ct);
        }
        catch (HttpRequestException)
        {
            // Not found (404) and an unreachable EK5 alike; the callers fall back to the cache.
            return null;
        }

        // An empty or whitespace body is treated as not found before parsing, because
        // JsonDocument.Parse throws on such input.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        using var document = JsonDocument.Parse(json);
        // The summary is mapped first because its OrderNumber, not the requested string, is the
        // key used for the cache row below.
        var summary = OrderJsonMapper.ToSummary(document.RootElement);
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var scope = await OfficeScope.ResolveAsync(db, auth, trainingMode, ct);
        if (scope is not null)
        {
            // The issue method found by the warehouse sync stays with the order.
            var row = await FindRowAsync(db, scope, summary.OrderNumber, ct);
            // The tracked row found here is also passed to Upsert, so the same entity is updated
            // rather than a second one being added.
            summary = summary.WithExpectedIssueMethod(OrderJsonMapper.IssueMethodOf(row));
            // Example: OrderTtlMinutes 30 asks for an expiry of now plus 30 minutes, but Upsert
            // keeps a later expiry already on the row, such as the days-long one the warehouse
            // sync sets.
            Upsert(db, scope, summary, OrderJsonMapper.ToPayload(document.RootElement, summary),
                DateTime.UtcNow.AddMinutes(cacheOptions.Value.OrderTtlMinutes), row);
            // Saving happens only inside this branch; the summary is still returned when the
            // office cannot be resolved, just without being cached.
            await db.SaveChangesAsync(ct);
        }

        return summary;
    }

    /// <summary>Ответ v5 уже содержит город отправителя и офис, поэтому отдельный запрос v3 не нужен.</summary>
    public Task<OrderSummary?> LoadAndCacheWarehouseDetailsAsync(string orderNumber, CancellationToken ct = default) =>
        LoadDetailsAsync(orderNumber, ct);

    public Task<OrderSummary?> EnrichConsultationDetailsAsync(string orderNumber, CancellationToken ct = default) =>
        LoadDetailsAsync(orderNumber, ct);

    public async Task<OrderSummary?> TryGetCachedDetailsAsync(string orderNumber, CancellationToken ct = default)
    {
        var row = await ReadRowAsync(orderNumber, ct);
        // A still-valid row yields null when its payload is missing, fails to parse or does not
        // report details.
        return row is not null && OrderCachePayload.TryParse(row.PayloadJson)?.HasDetails == true ? OrderJsonMapper.FromCache(row) : null;
    }

    /// <summary>Заказы этого ПВЗ из кэша, которые можно выдать клиенту.</summary>
    public async Task<IReadOnlyList<OrderSummary>> GetPendingAsync(CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var scope = await OfficeScope.ResolveAsync(db, auth, trainingMode, ct);
        if (scope is null)
            return [];

        // Scope, office flag and expiry are filtered in the query; the status rule then runs in
        // memory on the loaded rows.
        var rows = await Rows(db, scope).Where(x => x.IsAtOffice && x.ExpiresAt > DateTime.UtcNow).OrderBy(x => x.OrderNumber).ToListAsync(ct);
        return rows.Where(x => WarehouseOrderStatusRules.IsIssuableStatus(x.Status)).Select(OrderJsonMapper.FromCache).ToList();
    }

    public async Task<OrderSummary?> GetCachedAsync(string orderNumber, CancellationToken ct = default)
    {
        var row = await ReadRowAsync(orderNumber, ct);
        return row is null ? null : OrderJsonMapper.FromCache(row);
    }

    public async Task<OrderCachePayload?> GetCachedPayloadAsync(string orderNumber, CancellationToken ct = default) =>
        OrderCachePayload.TryParse((await ReadRowAsync(orderNumber, ct))?.PayloadJson);

    public async Task CacheCreatedOutboundAsync(OrderSummary summary, CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var scope = await OfficeScope.ResolveAsync(db, auth, trainingMode, ct);
        if (scope is null)
            return;

        // With no gateway response to copy, the payload holds only a general line and the locally
        // entered sender and receiver contacts.
        var payload = new OrderCachePayload
        {
            General = $"Заказ {summary.OrderNumber} · {summary.Status}",
            LocalSenderName = summary.SenderMasked,
            LocalSenderPhone = summary.SenderPhone,
            LocalReceiverName = summary.RecipientMasked,
            LocalReceiverPhone = summary.RecipientPhone
        };
        // The existing row comes from a tracked query, so repeated calls for the same order update
        // one row.
        Upsert(db, scope, summary, payload, DateTime.UtcNow.AddMinutes(cacheOptions.Value.OrderTtlMinutes),
            await FindRowAsync(db, scope, summary.OrderNumber, ct));
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Every cache query starts from this filter, so rows of other offices or of the other mode are
    /// never seen.
    /// </summary>
    internal static IQueryable<OrderCacheEntity> Rows(QualaTecDbContext db, OfficeScope scope) =>
        db.OrdersCache.Where(x => x.OfficeUuid == scope.OfficeUuid && x.IsTraining == scope.IsTraining);

    /// <summary>
    /// Tracked on purpose: Upsert modifies the returned entity, and SaveChanges then writes it.
    /// </summary>
    internal static Task<OrderCacheEntity?> FindRowAsync(QualaTecDbContext db, OfficeScope scope, string orderNumber, CancellationToken ct) =>
        Rows(db, scope).FirstOrDefaultAsync(x => x.OrderNumber == orderNumber, ct);

    /// <summary>Пишет строку кэша; «на складе» — по правилам кэша «Мой склад» для ПВЗ пользователя.</summary>
    internal static void Upsert(
        QualaTecDbContext db,
        OfficeScope scope,
        OrderSummary summary,
        OrderCachePayload payload,
        DateTime expiresAt,
        OrderCacheEntity? row)
    {
        // A new row starts with an empty payload, which is overwritten below with the serialized
        // one.
        row ??= db.OrdersCache.Add(new OrderCacheEntity
        {
            OrderNumber = summary.OrderNumber,
            OfficeUuid = scope.OfficeUuid,
            IsTraining = scope.IsTraining,
            PayloadJson = string.Empty
        }).Entity;
        row.Barcode = summary.Barcode;
        row.Status = summary.Status;
        row.RecipientMasked = summary.RecipientMasked;
        row.AmountDue = summary.AmountDue;
        row.IsReady = summary.IsReady;
        row.Shelf = summary.Shelf;
        row.Placement = summary.Placement;
        row.OfficeCode = summary.OfficeCode;
        row.PlacesCount = summary.PlacesCount;
        // The flag is recomputed on every write, so a later load showing the order elsewhere takes
        // it off the warehouse list.
        row.IsAtOffice = WarehouseOrderStatusRules.BelongsToWarehouseCache(summary.Status, summary.Placement, summary.OfficeCode, scope.OfficeCode);
        row.PayloadJson = payload.Serialize();
        row.FetchedAt = DateTime.UtcNow;
        // An update never shortens the lifetime the warehouse sync gave the row.
        row.ExpiresAt = expiresAt > row.ExpiresAt ? expiresAt : row.ExpiresAt;
    }

    /// <summary>Строка кэша этого ПВЗ и режима, пока не истёк её срок.</summary>
    private async Task<OrderCacheEntity?> ReadRowAsync(string orderNumber, CancellationToken ct)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var scope = await OfficeScope.ResolveAsync(db, auth, trainingMode, ct);
        if (scope is null)
            return null;

        // The number is trimmed here too, so input with padding finds the same row that
        // LoadDetailsAsync stored.
        var row = await Rows(db, scope).AsNoTracking().FirstOrDefaultAsync(x => x.OrderNumber == orderNumber.Trim(), ct);
        // A missing row or an expired one both give null, so stale data is never returned.
        return row?.ExpiresAt > DateTime.UtcNow ? row : null;
    }
}
