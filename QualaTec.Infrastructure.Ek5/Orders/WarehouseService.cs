/*
 * Keeps the local warehouse list in step with the gateway's order journal. SyncAsync pages through
 * journal/orders, filtered to at-office statuses, and maps each item; for orders that belong to
 * this office it asks the code service for the issue method. It then clears IsAtOffice on every
 * cached row of the scope and upserts the fetched orders through OrderService with the warehouse
 * TTL. When the gateway fails, nothing is written and the local count is reported instead. The
 * list and count methods read only unexpired at-office rows, so they reflect the last successful
 * sync.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Options;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>
/// «Мой склад»: журнал заказов ПВЗ из backend-gw (journal/orders, фильтр по статусам на складе)
/// постранично переписывает строки orders_cache с IsAtOffice; без ЭК5 — локальный кеш.
/// </summary>
public sealed class WarehouseService(
    IEk5GatewayClient gateway,
    ITorrirelCodeService torrirelCodeService,
    IEk5AuthService auth,
    IDbContextFactory<QualaTecDbContext> dbContextFactory,
    ITrainingModeContext trainingMode,
    IOptions<CacheOptions> cacheOptions) : IWarehouseService
{
    private const int PageSize = 50;

    public async Task<IReadOnlyList<OrderSummary>> GetCachedAtOfficeAsync(CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var scope = await OfficeScope.ResolveAsync(db, auth, trainingMode, ct);
        if (scope is null)
            return [];

        // Rows still flagged at office but past their expiry are left out, and ordering by number
        // keeps the list stable.
        var rows = await OrderService.Rows(db, scope).AsNoTracking()
            .Where(x => x.IsAtOffice && x.ExpiresAt > DateTime.UtcNow)
            .OrderBy(x => x.OrderNumber)
            .ToListAsync(ct);
        return rows.Select(OrderJsonMapper.FromCache).ToList();
    }

    /// <summary>
    /// Each count loads the whole list again and filters it in memory.
    /// </summary>
    public async Task<int> GetReadyForIssueCountAsync(CancellationToken ct = default) =>
        (await GetCachedAtOfficeAsync(ct)).Count(x => WarehouseOrderStatusRules.IsReadyForIssue(x.Status));

    public async Task<int> GetCourierAssemblyCountAsync(CancellationToken ct = default) =>
        (await GetCachedAtOfficeAsync(ct)).Count(x => WarehouseOrderStatusRules.CountsTowardCourierBadge(x.Status));

    public async Task<int> GetAttentionCountAsync(CancellationToken ct = default) =>
        (await GetCachedAtOfficeAsync(ct)).Count(x => WarehouseOrderStatusRules.RequiresAttention(x.Status));

    public async Task<DateTime?> GetLastWarehouseSyncAtAsync(CancellationToken ct = default)
    {
        // No logged-in user means no sync time; an unknown id also gives null, because
        // FirstOrDefaultAsync then finds no row.
        if (auth.CurrentUserId is not int userId)
            return null;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        return await db.Users.Where(x => x.Id == userId).Select(x => x.LastWarehouseSyncAt).FirstOrDefaultAsync(ct);
    }

    public async Task<WarehouseSyncResult> SyncAsync(IProgress<WarehouseSyncProgress>? progress = null, CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var scope = await OfficeScope.ResolveAsync(db, auth, trainingMode, ct);
        if (scope is null)
            return new WarehouseSyncResult { SyncedCount = 0, CachedCount = 0, Message = "Не удалось определить ПВЗ — войдите в ЭК5" };

        // All pages are collected before anything is written, so a failure partway through leaves
        // the cache as it was.
        var remote = new List<(OrderSummary Summary, OrderCachePayload Payload)>();
        try
        {
            // Pages are numbered from zero, and the loop ends only at the break below or on an
            // exception.
            for (var page = 0; ; page++)
            {
                progress?.Report(new WarehouseSyncProgress { Phase = "journal", Message = $"Журнал заказов ЭК5: страница {page + 1}…", Current = page });
                var body = new Dictionary<string, object>
                {
                    ["page"] = page,
                    ["size"] = PageSize,
                    [WarehouseJournalFilters.OrderStatusField] = WarehouseJournalFilters.AtOfficeStatusCodes
                };
                using var document = JsonDocument.Parse(await gateway.PostRawAsync("journal/orders", JsonSerializer.Serialize(body), ct) ?? "{}");
                var items = document.RootElement.GetProperty("items");
                foreach (var item in items.EnumerateArray())
                {
                    var summary = OrderJsonMapper.ToSummary(item);
                    // Only orders that count as at this office cost an extra request for the issue
                    // method.
                    if (WarehouseOrderStatusRules.BelongsToWarehouseCache(summary.Status, summary.Placement, summary.OfficeCode, scope.OfficeCode))
                    {
                        // The issue method (code or passport) for the badge and the passport filter.
                        progress?.Report(new WarehouseSyncProgress { Phase = "details", Message = $"Способ выдачи: заказ {summary.OrderNumber}…", Current = remote.Count });
                        // A null answer leaves the issue method null, which also keeps the order
                        // out of DetailsCachedCount.
                        var confirmInfo = await torrirelCodeService.GetContactsToConfirmByCodeAsync(summary.OrderNumber, ct: ct);
                        summary = summary.WithExpectedIssueMethod(confirmInfo is null ? null : IssueMethodClassifier.Classify(confirmInfo));
                    }

                    // Every journal item is kept, including ones not at this office; Upsert
                    // applies the same rule to set their flag, so they are stored but stay off the
                    // list.
                    remote.Add((summary, OrderJsonMapper.ToPayload(item, summary)));
                }

                // Example: with total 120 and PageSize 50, pages 0, 1 and 2 return 50, 50 and 20
                // items, and the short page ends the loop; with total 100 it ends after page 1,
                // once the count reaches the total.
                if (items.GetArrayLength() < PageSize || remote.Count >= document.RootElement.GetProperty("total").GetInt32())
                    break;
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Only these two exception types fall back to the cache; any other exception reaches
            // the caller.
            return await OfflineAsync("Сессия ЭК5 истекла — показан локальный кеш", requiresSessionRecovery: true, ct);
        }
        catch (HttpRequestException)
        {
            return await OfflineAsync("ЭК5 недоступен — показан локальный кеш", requiresSessionRecovery: false, ct);
        }

        progress?.Report(new WarehouseSyncProgress { Phase = "cache", Message = "Сохранение списка на складе…", Current = 0, Total = remote.Count });
        var rows = await OrderService.Rows(db, scope).ToDictionaryAsync(x => x.OrderNumber, ct);
        // Every row in scope is cleared first, so orders missing from the journal drop off the
        // list; Upsert sets the flag again for the rows the journal returned.
        foreach (var row in rows.Values)
            row.IsAtOffice = false;

        // One expiry serves the whole batch, though Upsert keeps a later one a row may already
        // have.
        var expiresAt = DateTime.UtcNow.AddDays(cacheOptions.Value.WarehouseTtlDays);
        foreach (var (summary, payload) in remote)
            OrderService.Upsert(db, scope, summary, payload, expiresAt, rows.GetValueOrDefault(summary.OrderNumber));

        // The sync time is written in the same SaveChanges as the cache rows, so both are saved
        // together.
        var user = await db.Users.FirstAsync(x => x.Id == scope.UserId, ct);
        user.LastWarehouseSyncAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);

        // Counted from the database after saving, so both counts are the unexpired at-office rows
        // now stored, not the number of journal items.
        var atOffice = (await GetCachedAtOfficeAsync(ct)).Count;
        progress?.Report(new WarehouseSyncProgress { Phase = "cache", Message = "Список на складе обновлён", Current = remote.Count, Total = remote.Count });
        return new WarehouseSyncResult
        {
            SyncedCount = atOffice,
            CachedCount = atOffice,
            RemoteFoundCount = remote.Count,
            DetailsCachedCount = remote.Count(x => x.Summary.ExpectedIssueMethod is not null)
        };
    }

    /// <summary>
    /// Reports what the cache holds now; SyncedCount 0 and UsedOfflineCache mark the fallback, and
    /// the message ends with the cached count.
    /// </summary>
    private async Task<WarehouseSyncResult> OfflineAsync(string message, bool requiresSessionRecovery, CancellationToken ct)
    {
        var cached = (await GetCachedAtOfficeAsync(ct)).Count;
        return new WarehouseSyncResult
        {
            SyncedCount = 0,
            CachedCount = cached,
            UsedOfflineCache = true,
            RequiresSessionRecovery = requiresSessionRecovery,
            Message = $"{message}: {cached} заказов"
        };
    }
}
