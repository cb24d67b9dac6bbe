using Microsoft.Extensions.DependencyInjection;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Cashbox;
using QualaTec.Core.Connectivity;
using QualaTec.Core.Orders;

namespace QualaTec.Tests;

/// <summary>The cash desk as petrov (office SPB506) against the stand-in; each test leaves the shift closed.</summary>
public sealed class CashDeskTests(Ek5StandInFixture standIn) : IClassFixture<Ek5StandInFixture>
{
    [Fact]
    public async Task ShiftIsProbedOpenedAndClosedWithProgressTexts()
    {
        // The shift starts out closed for this signed-in user, since every test closes what it
        // opened.
        await using var services = await SignInAsync();
        var shift = services.GetRequiredService<ICashierShiftService>();
        var closed = await shift.ProbeAsync();
        Assert.Equal(CashierShiftStatus.Closed, closed.Status);

        var steps = new Steps<string>();
        var opened = await shift.OpenAsync(steps);

        Assert.True(opened.Success);
        Assert.Equal(["Открываем смену на кассе…", "Смена открыта"], steps);
        var probe = await shift.ProbeAsync();
        // The cash identifier read while closed must be unchanged once the shift is open, so
        // opening keeps the same register.
        Assert.Equal((CashierShiftStatus.Open, "ККТ SPB506", "POS-SPB506", closed.CashUuid), (probe.Status, probe.CashRegisterName, probe.CashRegisterId, probe.CashUuid));
        // OpenAsync returns its own probe taken after opening; it must name the same shift as a
        // fresh probe.
        Assert.Equal(probe.CashierShiftId, opened.ProbeAfter!.CashierShiftId);
        var again = await shift.OpenShiftAsync();
        // A second open is refused with a message that names the cashier who holds the shift, not
        // with an exception.
        Assert.Equal((false, "Смена уже открыта (Петров Пётр Ильич)."), (again.Success, again.ErrorMessage));

        Assert.True((await shift.CloseAsync()).Success);
        Assert.Equal(CashierShiftStatus.Closed, (await shift.ProbeAsync()).Status);
    }

    [Fact]
    public async Task CashPaymentIsRefusedWhileShiftIsClosedThenTakenAndOrderIsPaid()
    {
        await using var services = await SignInAsync();
        var shift = services.GetRequiredService<ICashierShiftService>();
        var payments = services.GetRequiredService<IPaymentDraftService>();
        var info = services.GetRequiredService<IPaymentInfoService>();
        var due = await info.GetAsync("1200000002", null);
        // For this order the total due at delivery and the payment for goods are both 1200.
        Assert.Equal((PaymentInfoStatus.PaymentRequired, 1200m, 1200m), (due.Status, due.TotalAtDelivery, due.PaymentForGoods));
        var unknown = await info.GetAsync("1299999999", null);
        Assert.Equal((PaymentInfoStatus.Unavailable, "Заказ 1299999999 не найден."), (unknown.Status, unknown.PrimaryMessage));
        var request = new PaymentDraftRequest { OrderNumber = "1200000002", Amount = due.TotalAtDelivery };

        // Paying is tried before the shift is opened, so it must fail with the closed-shift
        // message.
        var refused = await payments.PayCashAsync(request);
        Assert.Equal((false, "Кассовая смена закрыта. Откройте смену, чтобы принять оплату."), (refused.Success, refused.ErrorMessage));

        await shift.OpenShiftAsync();
        var steps = new Steps<PaymentDraftProgress>();
        var paid = await payments.PayCashAsync(request, steps);

        Assert.True(paid.Success, paid.ErrorMessage);
        Assert.NotNull(paid.PaymentDraftId);
        // The three progress messages must arrive in this order, the middle one being the wizard's
        // shared processing text.
        Assert.Equal(["Готовим платёж в ЭК5…", PaymentWizard.DefaultProcessingMessage, "Оплата принята"], steps.Select(s => s.Message));
        Assert.Equal(PaymentInfoStatus.Paid, (await info.GetAsync("1200000002", null)).Status);
        await shift.CloseShiftAsync();
    }

    [Fact]
    public async Task SenderDebtIsPaidOnTheTerminal()
    {
        await using var services = await SignInAsync();
        var shift = services.GetRequiredService<ICashierShiftService>();
        var debts = services.GetRequiredService<IPaymentDebtService>();
        var debt = await debts.GetAsync("1290000001");
        Assert.Equal((PaymentInfoStatus.PaymentRequired, 560m, "RUB"), (debt.Status, debt.ForPayment, debt.Currency));

        await shift.OpenShiftAsync();
        var paid = await services.GetRequiredService<IPaymentDraftService>()
            .PayCardPosAsync(new PaymentDraftRequest { OrderNumber = "1290000001", Amount = debt.ForPayment });

        Assert.True(paid.Success, paid.ErrorMessage);
        Assert.Equal("POS", standIn.State.Cash.Payments.Single(p => p.DraftId == paid.PaymentDraftId).Device);
        Assert.Equal(PaymentInfoStatus.Paid, (await debts.GetAsync("1290000001")).Status);
        await shift.CloseShiftAsync();
    }

    [Fact]
    public async Task ConnectivityIsOnlineWithStandInUpAndOfflineWithItStopped()
    {
        var ownStandIn = new Ek5StandInFixture();
        await ownStandIn.InitializeAsync();
        await using var services = await ownStandIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        var connectivity = services.GetRequiredService<IConnectivityService>();
        var changes = 0;
        // Counts every StateChanged event raised across both refreshes; the total is checked at
        // the end.
        connectivity.StateChanged += (_, _) => changes++;

        await connectivity.RefreshAsync();
        Assert.Equal((ConnectivityLevel.Online, ConnectivityLevel.Online, "ЭК5: есть связь"),
            (connectivity.InternetStatus, connectivity.Ek5Status, connectivity.Ek5Label));

        await ownStandIn.DisposeAsync();
        await connectivity.RefreshAsync();
        Assert.Equal((ConnectivityLevel.Offline, ConnectivityLevel.Offline), (connectivity.InternetStatus, connectivity.Ek5Status));
        // The two refreshes together are expected to raise four change events.
        Assert.Equal(4, changes);
    }

    private async Task<ServiceProvider> SignInAsync()
    {
        var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        var auth = services.GetRequiredService<IEk5AuthService>();
        // Sign-in must end at the Success step, with the password not remembered.
        Assert.Equal(AuthStep.Success, (await auth.LoginAsync("petrov@torrirel.ru", "Sklad-77", rememberPassword: false)).Step);
        return services;
    }

    /// <summary>Progress that keeps each report at once, in order.</summary>
    private sealed class Steps<T> : List<T>, IProgress<T>
    {
        /// <summary>
        /// The report is added at once rather than posted through a synchronization context as
        /// Progress&lt;T&gt; does, so the list is complete as soon as the awaited call returns.
        /// </summary>
        public void Report(T value) => Add(value);
    }
}
