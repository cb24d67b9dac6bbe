// Stand-in for the EK5 cash desk calls of backend-gw (not the real service): the cash register of
// each office with its shift (closed at start), payment info and sender debt from the orders'
// amounts, payment drafts, and the sale itself — the stand-in is the cash register and the card
// terminal too, so a sale records the money and marks the order paid.
using System.Collections.Concurrent;

namespace Ek5StandIn;

/// <summary>The cash register of an office; <see cref="Shift"/> is null while the shift is closed.</summary>
public sealed class CashRegister
{
    public required string Uuid { get; init; }
    /// <summary>POS login id of the register.</summary>
    public required string PosLoginId { get; init; }
    public required string Name { get; init; }
    public CashShift? Shift { get; set; }
}

public sealed record CashShift(long Id, DateTimeOffset OpenedAt, Employee OpenedBy);

/// <summary>A payment being taken at the desk: created by prepare, completed by the sale.</summary>
public sealed record PaymentDraft(string Id, string OrderNumber, decimal Amount, string OperationKind, string OfficeUuid);

/// <summary>Money taken: the draft, the device (CASH or POS) and the shift it went into.</summary>
public sealed record CashPayment(string DraftId, string OrderNumber, decimal Amount, string Device, long ShiftId, string EmployeeUuid, DateTimeOffset At);

/// <summary>Cash desks of the offices: registers with their shifts, payment drafts and payments.</summary>
public sealed class CashDesk
{
    private long _lastShiftId;
    private long _lastReceipt;

    /// <summary>Registers by office uuid, made on first use.</summary>
    public ConcurrentDictionary<string, CashRegister> Registers { get; } = new();

    public ConcurrentDictionary<string, PaymentDraft> Drafts { get; } = new();

    public ConcurrentQueue<CashPayment> Payments { get; } = new();

    public CashRegister RegisterOf(PickupPoint office) => Registers.GetOrAdd(office.Uuid, _ => new CashRegister
    {
        Uuid = Guid.NewGuid().ToString(),
        PosLoginId = "POS-" + office.Code,
        Name = "ККТ " + office.Code,
    });

    public long NextShiftId() => Interlocked.Increment(ref _lastShiftId);

    public long NextReceipt() => Interlocked.Increment(ref _lastReceipt);
}

public static class CashEndpoints
{
    public sealed record PrepareRequest(string? OrderNumber, decimal Amount, string? OperationKind, string? ConsigneeHint);

    public sealed record SellRequest(string? Device);

    public static void Map(RouteGroupBuilder gateway)
    {
        gateway.MapGet("/public/kkt/probe", (HttpContext http, StandInState state) =>
        {
            var register = Register(http, state);
            lock (register)
                return Results.Json(Probe(register));
        });

        gateway.MapPost("/public/kkt/open", (HttpContext http, StandInState state) =>
        {
            var register = Register(http, state);
            lock (register)
            {
                if (register.Shift is not null)
                    return Refuse($"Смена уже открыта ({register.Shift.OpenedBy.FullName}).");
                register.Shift = new CashShift(state.Cash.NextShiftId(), DateTimeOffset.Now, GatewayEndpoints.Current(http));
                return Results.Json(Probe(register));
            }
        });

        // Only the one who opened the shift closes it (see CashierShiftDialogs in Core).
        gateway.MapPost("/public/kkt/close", (HttpContext http, StandInState state) =>
        {
            var register = Register(http, state);
            var employee = GatewayEndpoints.Current(http);
            lock (register)
            {
                if (register.Shift is null)
                    return Refuse("Смена уже закрыта.");
                if (register.Shift.OpenedBy.UserId != employee.UserId)
                    return Refuse($"Смену открыл(а) {register.Shift.OpenedBy.FullName}: закрыть её может только он(а).");
                register.Shift = null;
                return Results.Json(Probe(register));
            }
        });

        gateway.MapGet("/money/moneyToReceive", (string? orderNumber, StandInState state) =>
        {
            if (!state.Orders.TryGetValue(orderNumber ?? "", out var order))
                return Refuse($"Заказ {orderNumber} не найден.", 404);
            // What the receiver pays: nothing when paid or when the sender pays.
            var receiverPays = !order.Paid && !order.SenderPays;
            var goods = receiverPays ? order.PaymentForGoods : 0m;
            var delivery = receiverPays ? order.DeliveryCharge : 0m;
            var total = goods + delivery;
            return Results.Json(new
            {
                orderNumber = order.Number,
                orderUuid = order.Uuid,
                orderTypeCode = order.OrderTypeCode,
                orderState = order.AmountDue == 0 ? "paid" : "notPaid",
                resultPayment = total == 0 ? "PAYMENT_DISABLED" : "PAYMENT_ALLOWED",
                paymentForGoods = goods,
                addPaymentForDelivery = delivery,
                totalCashOnDelivery = total,
                totalAtDelivery = total,
                message = order.AmountDue == 0 ? "Оплачено / к оплате 0 ₽"
                    : total == 0 ? "Оплату по заказу принимают с отправителя" : $"К оплате {total:N2} ₽",
            });
        });

        gateway.MapGet("/gw-calcservice/costCalcByOrder", (string? orderNumber, StandInState state) =>
            state.Orders.TryGetValue(orderNumber ?? "", out var order)
                ? Results.Json(new
                {
                    orderNumber = order.Number,
                    forPayment = order.SenderPays ? order.AmountDue : 0m,
                    isRequiredPaymentBySender = order.SenderPays,
                    currency = "RUB",
                })
                : Refuse($"Заказ {orderNumber} не найден.", 404));

        // PAYMENTDRAFT/CREATE: checks the shift, the order and the amount, and keeps the draft.
        gateway.MapPost("/payment-draft/prepare", (PrepareRequest request, HttpContext http, StandInState state) =>
        {
            var employee = GatewayEndpoints.Current(http);
            if (Refusal(state, http, request.OrderNumber, request.Amount) is { } refusal)
                return refusal;
            var draft = new PaymentDraft(StandInState.NewId(), request.OrderNumber!, request.Amount, request.OperationKind ?? "", employee.OfficeUuid);
            state.Cash.Drafts[draft.Id] = draft;
            return Results.Json(new { paymentDraftId = draft.Id, stage = "PD01", status = "PTE_STATUS_NEW" });
        });

        // SellDevice: the stand-in is the cash register (CASH) and the card terminal (POS); the
        // sale goes into the open shift, marks the order paid and prints the receipt.
        gateway.MapPost("/payment-draft/{id}/sell", (string id, SellRequest request, HttpContext http, StandInState state) =>
        {
            if (!state.Cash.Drafts.TryGetValue(id, out var draft))
                return Refuse("Черновик оплаты не найден.", 404);
            if (request.Device is not ("CASH" or "POS"))
                return Refuse($"Неизвестное устройство оплаты: {request.Device}.", 400);
            var register = Register(http, state);
            lock (register)
            {
                if (Refusal(state, http, draft.OrderNumber, draft.Amount) is { } refusal)
                    return refusal;
                var order = state.Orders[draft.OrderNumber];
                order.Paid = true;
                state.Cash.Drafts.TryRemove(id, out _);
                state.Cash.Payments.Enqueue(new CashPayment(id, order.Number, draft.Amount, request.Device,
                    register.Shift!.Id, GatewayEndpoints.Current(http).EmployeeUuid, DateTimeOffset.Now));
                return Results.Json(new
                {
                    paymentDraftId = id,
                    stage = "PD05",
                    status = "PTE_STATUS_OK",
                    receipt = $"Чек №{state.Cash.NextReceipt()}, {register.Name}: заказ {order.Number}, {draft.Amount:N2} ₽, "
                              + (request.Device == "POS" ? "картой" : "наличными"),
                });
            }
        });
    }

    private static CashRegister Register(HttpContext http, StandInState state)
    {
        var employee = GatewayEndpoints.Current(http);
        return state.Cash.RegisterOf(state.FindOffice(employee.OfficeUuid)!);
    }

    private static object Probe(CashRegister register) => new
    {
        cashRegister = register.Uuid,
        cashRegisterId = register.PosLoginId,
        cashRegisterName = register.Name,
        shift = register.Shift is { } shift
            ? new { id = shift.Id, opening = shift.OpenedAt.ToString("dd.MM.yyyy HH:mm"), openedBy = shift.OpenedBy.FullName }
            : null,
    };

    /// <summary>Why a payment of this amount for this order can't be taken now, or null.</summary>
    private static IResult? Refusal(StandInState state, HttpContext http, string? orderNumber, decimal amount)
    {
        if (Register(http, state).Shift is null)
            return Refuse("Кассовая смена закрыта. Откройте смену, чтобы принять оплату.");
        if (!state.Orders.TryGetValue(orderNumber ?? "", out var order))
            return Refuse($"Заказ {orderNumber} не найден.", 404);
        if (order.AmountDue == 0)
            return Refuse($"Заказ {order.Number} уже оплачен.");
        return amount == order.AmountDue ? null : Refuse($"К оплате {order.AmountDue:N2} ₽, а не {amount:N2} ₽.");
    }

    private static IResult Refuse(string msg, int statusCode = 409) =>
        Results.Json(new { alerts = new[] { new { type = "danger", msg } } }, statusCode: statusCode);
}
