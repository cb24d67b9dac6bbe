using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db;

namespace QualaTec.Tests;

public sealed class OrderServicesTests(Ek5StandInFixture standIn) : IClassFixture<Ek5StandInFixture>
{
    [Fact]
    public async Task FindsByNumberAndByScanInRussianLayoutThenServesTheCacheOffline()
    {
        await using var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        await standIn.SignInAsync(services, khabarovsk: false);
        var orders = services.GetRequiredService<IOrderService>();

        // The surrounding spaces show the query is trimmed before lookup.
        var ready = await orders.FindByQueryAsync(" 1200000001 ");
        Assert.Equal(("Принято в оф.-получателе до востребования", "3-0001", "SPB506", true), (ready!.Status, ready.Shelf, ready.OfficeCode, ready.IsReady));
        Assert.Equal(("Васильев Николай Юрьевич", "+79210000011", 0m), (ready.RecipientMasked, ready.RecipientPhone, ready.AmountDue));

        // "[CDK]1200000002" from a scanner while the keyboard is in the Russian layout.
        var scanned = await orders.FindByQueryAsync("хСВЛъ1200000002");
        // The scanned prefix is dropped, so the result carries the bare order number.
        Assert.Equal(("1200000002", 1200m), (scanned!.OrderNumber, scanned.AmountDue));
        // An unknown number gives null rather than an exception.
        Assert.Null(await orders.FindByQueryAsync("9999999999"));
        // The search already stored the full payload, so details are there without a later fetch.
        Assert.True((await orders.GetCachedPayloadAsync("1200000002"))!.HasDetails);

        // A revoked session reaches the caller; the cached details stay readable.
        standIn.State.GatewayTokens.Clear();
        // The gateway rejects the cleared token and the service passes that on instead of falling
        // back to the cache.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => orders.LoadDetailsAsync("1200000001"));
        // The cached read needs no gateway, so it still returns the shelf from the first search.
        Assert.Equal("3-0001", (await orders.TryGetCachedDetailsAsync("1200000001"))!.Shelf);
    }

    [Fact]
    public async Task ReceivingAcceptsPlacesThenPutsTheOrderOnAShelf()
    {
        await using var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        await standIn.SignInAsync(services, khabarovsk: true);
        var receiving = services.GetRequiredService<IReceivingService>();
        var order = standIn.State.Orders["1100000003"];

        var multiPlace = await Assert.ThrowsAsync<InvalidOperationException>(() => receiving.AcceptSinglePlaceOrderAsync("1100000003"));
        Assert.Equal("Заказ 1100000003 многоместный: примите каждое грузоместо", multiPlace.Message);
        // The place barcode 120000000101 is order 1200000001 followed by place 01; that order
        // belongs to SPB506, while this employee signed in for KHB12.
        var otherOffice = await Assert.ThrowsAsync<InvalidOperationException>(() => receiving.AcceptCargoPlaceAsync("120000000101"));
        Assert.Equal("Заказ 1200000001 едет в другой офис", otherOffice.Message);

        await receiving.AcceptCargoPlaceAsync("110000000301");
        // After one of its two places the order has status code 7; the status text changes only
        // once the second place arrives.
        Assert.Equal(7, order.StatusCode);
        await receiving.AcceptCargoPlaceAsync("110000000302");
        Assert.Equal("Встречено в оф.-получателе", order.Status);
        // Shelving accepts the "[ITM]" place barcode as well as the bare order number.
        await receiving.RegisterOnShelfAsync("[ITM]110000000302", "4-0007");
        Assert.Equal(("Принято в оф.-получателе до востребования", "4-0007"), (order.Status, order.Shelf));

        // An order not yet accepted cannot be shelved; the same call succeeds after acceptance.
        await Assert.ThrowsAsync<InvalidOperationException>(() => receiving.RegisterOnShelfAsync("1100000004", "4-0008"));
        await receiving.AcceptSinglePlaceOrderAsync("1100000004");
        await receiving.RegisterOnShelfAsync("1100000004", "4-0008");
        Assert.Equal(12, standIn.State.Orders["1100000004"].StatusCode);
    }

    [Fact]
    public async Task IssueNeedsPaymentAndTheReceiverCodeThenSetsTheFinalStatus()
    {
        await using var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        await standIn.SignInAsync(services, khabarovsk: true);
        var orders = services.GetRequiredService<IOrderService>();
        var codes = services.GetRequiredService<ITorrirelCodeService>();
        var issue = services.GetRequiredService<IIssueService>();
        var order = (await orders.FindByQueryAsync("1100000001"))!;

        // An unpaid order is refused before any code check, with the amount due in the message.
        Assert.Equal("Заказ не оплачен: к оплате 420 ₽", (await issue.IssueAsync((await orders.FindByQueryAsync("1100000006"))!)).ErrorMessage);
        // Without a verified receiver code the issue fails, and repeating it gives the same error.
        Assert.Equal((false, "Код получателя не подтверждён"), ((await issue.IssueAsync(order)).Success, (await issue.IssueAsync(order)).ErrorMessage));

        var contacts = await codes.GetContactsToConfirmByCodeAsync("1100000001");
        Assert.True(contacts!.CanConfirmByCode);
        // A phone the recipient did not give is rejected before any code is sent.
        Assert.Equal("Этот номер не указан получателем заказа", (await codes.GenerateCodeAsync("1100000001", "+79140000099")).ErrorMessage);
        var sent = await codes.GenerateCodeAsync("1100000001", contacts.Contacts[0].PhoneNumber!);
        Assert.True(sent.Success);
        // Right after a send, resending is not yet allowed.
        Assert.False((await codes.CheckResendTimeoutAsync("1100000001"))!.IsResendAvailable);
        Assert.False((await codes.VerifyCodeAsync("1100000001", "000000")).IsValid);
        Assert.True((await codes.VerifyCodeAsync("1100000001", standIn.LastCode("+79140000001"))).IsValid);
        Assert.True((await codes.CheckCodeActivationAsync("1100000001"))!.IsVerified);

        var issued = await issue.IssueAsync(order);
        Assert.True(issued.Success, issued.ErrorMessage);
        Assert.Equal("Вручен", standIn.State.Orders["1100000001"].Status);
        // After issue the local cache holds the final status, not the earlier one.
        Assert.True(OrderTerminalStatuses.IsFinal((await orders.GetCachedAsync("1100000001"))!.Status));
    }

    [Fact]
    public async Task FittingListHoldsTheOpenedOrderInItsModeOnly()
    {
        await using var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        await standIn.SignInAsync(services, khabarovsk: true);
        var fitting = services.GetRequiredService<IFittingOrderService>();
        var order = (await services.GetRequiredService<IOrderService>().LoadDetailsAsync("1100000002"))!;

        Assert.False((await fitting.AddAsync(order)).Rejected);
        Assert.Equal(["1100000002"], (await fitting.GetAllAsync()).Select(x => x.OrderNumber));
        // An order still ready for issue goes back from pending payment to inspection when added again.
        await fitting.MarkCodPaymentPendingAsync(order);
        // The second add reports the order as already present instead of adding a duplicate.
        Assert.True((await fitting.AddAsync(order)).AlreadyOnFitting);
        Assert.Equal(FittingOrderKind.Inspection, (await fitting.GetAllAsync()).Single().FittingKind);

        services.GetRequiredService<ITrainingModeContext>().SetIsTraining(true);
        // The fitting list is kept per mode, so the work-mode entry is not seen in training mode.
        Assert.Empty(await fitting.GetAllAsync());
        services.GetRequiredService<ITrainingModeContext>().SetIsTraining(false);
        // Remove returns true when the order was on the list.
        Assert.True(await fitting.RemoveAsync("1100000002"));
        Assert.Empty(await fitting.GetAllAsync());
    }

    [Fact]
    public async Task WaybillIsFetchedOnceThenServedFromTheCache()
    {
        await using var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        await standIn.SignInAsync(services, khabarovsk: false);
        var cache = services.GetRequiredService<IOrderPrintCacheService>();

        // Nothing is cached before the first fetch.
        Assert.Null(await cache.TryGetCachedWaybillAsync("1200000001"));
        var waybill = await cache.GetOrFetchWaybillAsync("1200000001");
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(waybill, 0, 4));
        // Only one of the two numbers is counted; 1200000001 was cached by the line above.
        Assert.Equal(1, await cache.PrefetchWaybillsAsync(["1200000001", "1200000002"]));
        var barcode = await services.GetRequiredService<IOrderPrintService>().GetOrderBarcodePdfAsync("1200000001");
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(barcode, 0, 4));

        // With the session revoked, only a cache hit can answer.
        standIn.State.GatewayTokens.Clear();
        // A cache hit returns the same bytes without calling the gateway.
        Assert.Equal(waybill, await cache.GetOrFetchWaybillAsync("1200000001"));
        // 1200000003 is not cached, so prefetching it reaches the gateway and the revoked session
        // throws.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => cache.PrefetchWaybillsAsync(["1200000003"]));
    }
}

/// <summary>On its own stand-in, as the other order tests change the office's orders.</summary>
public sealed class WarehouseServiceTests(Ek5StandInFixture standIn) : IClassFixture<Ek5StandInFixture>
{
    [Fact]
    public async Task WarehouseSyncKeepsTheOfficeOrdersAndFallsBackToTheCache()
    {
        await using var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        await standIn.SignInAsync(services, khabarovsk: true);
        var warehouse = services.GetRequiredService<IWarehouseService>();
        // Collects every progress report the sync makes.
        var reports = new List<WarehouseSyncProgress>();
        // No sync time exists before the first sync.
        Assert.Null(await warehouse.GetLastWarehouseSyncAtAsync());

        var result = await warehouse.SyncAsync(new SyncProgress(reports));

        // At the office: two ready orders and one taken in by the delivery office (18); in transit and issued are not.
        Assert.Equal((3, false), (result.SyncedCount, result.UsedOfflineCache));
        var cached = await warehouse.GetCachedAtOfficeAsync();
        // The cached orders come back sorted by number.
        Assert.Equal(["1100000001", "1100000002", "1100000006"], cached.Select(x => x.OrderNumber));
        // The passport filter: 1100000006 goes by passport, the others by the code from the app.
        Assert.Equal(["1100000006"], WarehouseOrderSearch.Filter(cached, null, IssueMethod.Passport).Select(x => x.OrderNumber));
        Assert.Equal(IssueMethod.SuperAppCode, (await services.GetRequiredService<IOrderService>().LoadDetailsAsync("1100000001"))!.ExpectedIssueMethod);
        // Opening the order keeps the lifetime the sync gave its row, not the 20 minutes of a details fetch.
        await using (var db = await services.GetRequiredService<IDbContextFactory<QualaTecDbContext>>().CreateDbContextAsync())
            Assert.True(db.OrdersCache.Single(x => x.OrderNumber == "1100000001").ExpiresAt > DateTime.UtcNow.AddDays(6));
        // The three cached orders split into two ready for issue, one for courier assembly and one
        // needing attention.
        Assert.Equal((2, 1, 1), (await warehouse.GetReadyForIssueCountAsync(), await warehouse.GetCourierAssemblyCountAsync(), await warehouse.GetAttentionCountAsync()));
        Assert.NotNull(await warehouse.GetLastWarehouseSyncAtAsync());
        Assert.Contains(reports, x => x.Phase == "journal");

        standIn.State.GatewayTokens.Clear();
        // The revoked session does not throw here; the sync answers from the cache and asks for
        // session recovery, with the three orders from the first sync.
        var offline = await warehouse.SyncAsync();
        Assert.Equal((true, true, 3), (offline.UsedOfflineCache, offline.RequiresSessionRecovery, offline.CachedCount));
    }

    /// <summary>Reports synchronously (Progress&lt;T&gt; would post to the thread pool).</summary>
    private sealed class SyncProgress(List<WarehouseSyncProgress> reports) : IProgress<WarehouseSyncProgress>
    {
        /// <summary>
        /// Adding on the caller's thread means every report is in the list once SyncAsync returns.
        /// </summary>
        public void Report(WarehouseSyncProgress value) => reports.Add(value);
    }
}
