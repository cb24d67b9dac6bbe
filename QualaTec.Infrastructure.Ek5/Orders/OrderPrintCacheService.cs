/*
 * Caches waybill PDFs per order, office, template and training mode so that printing can reuse
 * them. TryGetCachedWaybillAsync resolves the office scope and reads a row that has not expired.
 * GetOrFetchWaybillAsync falls back to FetchAndStoreAsync, which downloads from the print service
 * and upserts the row with a fresh expiry. PrefetchWaybillsAsync walks a de-duplicated list, skips
 * cached orders and downloads the rest. Each call opens its own short-lived DbContext from the
 * factory, and without a resolved scope nothing is read or stored, though a fetch still returns
 * the PDF.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Options;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db;
using QualaTec.Infrastructure.Db.Entities;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>
/// Кэш накладных в order_print_cache (по ПВЗ, шаблону и режиму, срок — <see cref="CacheOptions.WarehouseTtlDays"/>):
/// печать берёт из кэша или загружает, «Мой склад» подгружает заранее.
/// </summary>
public sealed class OrderPrintCacheService(
    IOrderPrintService printService,
    IEk5AuthService auth,
    IDbContextFactory<QualaTecDbContext> dbContextFactory,
    ITrainingModeContext trainingMode,
    IOptions<CacheOptions> cacheOptions) : IOrderPrintCacheService
{
    /// <summary>
    /// Every lookup and fetch in this class uses this one template, so rows cached under other
    /// templates are never read or written here.
    /// </summary>
    private const string Template = "tpl_russia";

    public async Task<byte[]?> TryGetCachedWaybillAsync(string orderNumber, CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var scope = await OfficeScope.ResolveAsync(db, auth, trainingMode, ct);
        // An unresolved office scope counts as a cache miss, and so does an expired row, which
        // FindAsync filters out.
        return scope is null ? null : (await FindAsync(db, scope, orderNumber, ct))?.PdfBytes;
    }

    /// <summary>
    /// On a miss the PDF is downloaded and stored; the fetch resolves the scope again in its own
    /// context, and any exception from the download reaches the caller.
    /// </summary>
    public async Task<byte[]> GetOrFetchWaybillAsync(string orderNumber, CancellationToken ct = default) =>
        await TryGetCachedWaybillAsync(orderNumber, ct) ?? await FetchAndStoreAsync(orderNumber, ct);

    /// <summary>
    /// Загружает накладные, которых нет в кэше; возвращает число новых. Ошибка одного заказа не
    /// прерывает остальные, истёкшая сессия — прерывает.
    /// </summary>
    public async Task<int> PrefetchWaybillsAsync(
        IEnumerable<string> orderNumbers,
        IProgress<WarehouseSyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Distinct drops repeated numbers, so each order is checked and downloaded at most once.
        // Example: ["A", "B", "A"] gives two items and progress "1 из 2", "2 из 2".
        var numbers = orderNumbers.Distinct().ToList();
        var fetched = 0;
        for (var i = 0; i < numbers.Count; i++)
        {
            // Progress is reported before the item is handled, so Current is zero-based while the
            // message shows i + 1.
            progress?.Report(new WarehouseSyncProgress { Phase = "print", Message = $"Накладные: {i + 1} из {numbers.Count}", Current = i, Total = numbers.Count });
            if (await TryGetCachedWaybillAsync(numbers[i], ct) is not null)
                continue;

            // Only these two exception types are swallowed, including the empty-form error from
            // the print service; any other exception ends the whole prefetch.
            try
            {
                await FetchAndStoreAsync(numbers[i], ct);
                // Counts only new downloads, because cached orders were skipped above.
                fetched++;
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
            {
                // The waybill is fetched again when it is printed.
            }
        }

        return fetched;
    }

    private async Task<byte[]> FetchAndStoreAsync(string orderNumber, CancellationToken ct)
    {
        // The download happens before a context is opened, so a failed download leaves the
        // database untouched.
        var pdf = await printService.GetOrderWaybillPdfAsync(orderNumber, Template, ct: ct);
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        // Without a scope the PDF is still returned, only not cached.
        if (await OfficeScope.ResolveAsync(db, auth, trainingMode, ct) is not { } scope)
            return pdf;

        // This tracked lookup ignores ExpiresAt, so an expired row with the same key is refreshed
        // in place instead of getting a duplicate added next to it.
        var row = await db.OrderPrintCache.FirstOrDefaultAsync(
            x => x.OrderNumber == orderNumber && x.OfficeUuid == scope.OfficeUuid && x.Template == Template && x.IsTraining == scope.IsTraining, ct);
        // The added entity is tracked, so the assignments below apply to a new row and an existing
        // one alike.
        row ??= db.OrderPrintCache.Add(new OrderPrintCacheEntity
        {
            OrderNumber = orderNumber,
            OfficeUuid = scope.OfficeUuid,
            Template = Template,
            IsTraining = scope.IsTraining,
            PdfBytes = pdf
        }).Entity;
        row.PdfBytes = pdf;
        row.FetchedAt = DateTime.UtcNow;
        // Example: with WarehouseTtlDays 7, a row fetched at noon UTC expires at noon UTC seven
        // days later.
        row.ExpiresAt = row.FetchedAt.AddDays(cacheOptions.Value.WarehouseTtlDays);
        await db.SaveChangesAsync(ct);
        return pdf;
    }

    /// <summary>
    /// A read-only query that matches only rows whose expiry is still in the future.
    /// </summary>
    private static Task<OrderPrintCacheEntity?> FindAsync(QualaTecDbContext db, OfficeScope scope, string orderNumber, CancellationToken ct) =>
        db.OrderPrintCache.AsNoTracking().FirstOrDefaultAsync(
            x => x.OrderNumber == orderNumber && x.OfficeUuid == scope.OfficeUuid && x.Template == Template
                 && x.IsTraining == scope.IsTraining && x.ExpiresAt > DateTime.UtcNow, ct);
}
