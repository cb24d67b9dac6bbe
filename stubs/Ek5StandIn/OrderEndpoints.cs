// Stand-in for the EK5 order API of backend-gw (not the real one): order details, the office's order
// journal, issuing, the receiver's pick-up code (insales/validate/*) and the print forms. It works on
// the orders of StandInState; pick-up codes it "sends" are written to its console.
using System.Security.Cryptography;
using System.Text;

namespace Ek5StandIn;

public static class OrderEndpoints
{
    /// <summary>Status codes after which an order is no longer handled at the office (issued, not delivered).</summary>
    private static readonly int[] FinalStatusCodes = [4, 5];
    private static readonly TimeSpan ResendTimeout = TimeSpan.FromSeconds(60);

    public sealed record JournalRequest(int Page, int Size, string[]? OrderStatus);

    public sealed record CodeRequest(string OrderNumber, string? PhoneNumber, string? IllegalPhoneNumber, string? VerificationCode);

    public sealed record ReceivingRequest(string? CargoPlaceId, string? OrderNumber, string? AcceptedReference, string? ShelfCode);

    public sealed record PrintRequest(string OrderNumber, string? Template, int CopiesCount, string? Format);

    public static void Map(WebApplication app)
    {
        var gateway = GatewayEndpoints.Group(app);
        gateway.MapGet("/v5/order", (string number, StandInState state) =>
            state.Orders.TryGetValue(number.Trim(), out var order)
                ? Results.Json(ToJson(order, state))
                : Alert($"Заказ {number} не найден", 404));

        gateway.MapPost("/journal/orders", (JournalRequest request, HttpContext http, StandInState state) =>
        {
            var office = GatewayEndpoints.Current(http).OfficeUuid;
            var matching = state.Orders.Values
                .Where(o => o.OfficeUuid == office && (request.OrderStatus is null || request.OrderStatus.Contains(o.StatusCode.ToString())))
                .OrderBy(o => o.Number)
                .ToList();
            var size = Math.Clamp(request.Size, 1, 100);
            return Results.Json(new
            {
                total = matching.Count,
                items = matching.Skip(Math.Max(request.Page, 0) * size).Take(size).Select(o => ToJson(o, state)),
            });
        });

        gateway.MapPost("/order/issue", (CodeRequest request, HttpContext http, StandInState state) =>
        {
            if (!state.Orders.TryGetValue(request.OrderNumber, out var order))
                return Alert($"Заказ {request.OrderNumber} не найден", 404);
            lock (order)
            {
                var refusal = order.OfficeUuid != GatewayEndpoints.Current(http).OfficeUuid ? "Заказ ожидает выдачи в другом офисе"
                    : order.StatusCode is not (12 or 18) ? $"Заказ в статусе «{order.Status}» нельзя выдать"
                    // Cash on delivery for the goods is taken after hand-over; a delivery charge alone, before it.
                    : order.AmountDue > 0 && order.PaymentForGoods == 0 ? $"Заказ не оплачен: к оплате {order.AmountDue:0.##} ₽"
                    : order.ByCode && !order.CodeVerified ? "Код получателя не подтверждён"
                    : null;
                if (refusal is not null)
                    return Alert(refusal, 422);
                (order.StatusCode, order.Status, order.Shelf) = (4, "Вручен", null);
            }

            return Results.Json(new { orderNumber = order.Number, status = order.Status });
        });

        gateway.MapPost("/receiving/cargo-place/accept", (ReceivingRequest request, HttpContext http, StandInState state) =>
            Accept(state, http, state.Orders.Values.FirstOrDefault(o => o.Places.Any(p => p.Barcode == request.CargoPlaceId)),
                order => order.Places.Where(p => p.Barcode == request.CargoPlaceId), $"Грузоместо [ITM]{request.CargoPlaceId} не найдено"));
        gateway.MapPost("/receiving/order/accept", (ReceivingRequest request, HttpContext http, StandInState state) =>
            Accept(state, http, state.Orders.GetValueOrDefault(request.OrderNumber ?? ""),
                order => order.Places.Count == 1 ? order.Places : throw new BadHttpRequestException($"Заказ {order.Number} многоместный: примите каждое грузоместо"),
                $"Заказ {request.OrderNumber} не найден"));
        gateway.MapPost("/receiving/shelf", (ReceivingRequest request, HttpContext http, StandInState state) =>
        {
            var reference = request.AcceptedReference ?? "";
            var order = reference.StartsWith("[ITM]", StringComparison.Ordinal)
                ? state.Orders.Values.FirstOrDefault(o => o.Places.Any(p => "[ITM]" + p.Barcode == reference))
                : state.Orders.GetValueOrDefault(reference);
            if (order is null || (order.OfficeUuid != GatewayEndpoints.Current(http).OfficeUuid && !AtSenderDesk(order, http)) || order.Places.All(p => !p.Accepted))
                return Alert($"{reference}: сначала примите грузоместо на этом офисе", 422);
            if (string.IsNullOrWhiteSpace(request.ShelfCode))
                return Alert("Не указана полка", 422);

            lock (order)
            {
                order.Shelf = request.ShelfCode;
                if (order.Places.All(p => p.Accepted) && !AtSenderDesk(order, http))
                    (order.StatusCode, order.Status) = (12, "Принято в оф.-получателе до востребования");
            }

            return Results.Json(ToJson(order, state));
        });

        var validate = gateway.MapGroup("/insales/validate");
        validate.MapPost("/get_contacts_to_confirm_by_code", (CodeRequest request, StandInState state) => WithOrder(state, request, order => new
        {
            orderNumber = order.Number,
            torrirelCodeType = order.ByCode ? "SMS_CODE" : null,
            torrirelIdUser = (string?)null,
            contacts = new[] { new { fullName = order.ReceiverName, phoneNumber = order.ReceiverPhone } },
            messages = order.AmountDue > 0
                ? new[] { new { code = "payment_required", message = $"К оплате при получении {order.AmountDue:0.##} ₽", type = "INFO", info = true } }
                : [],
        }));
        validate.MapPost("/check_code_activation", (CodeRequest request, StandInState state) => WithOrder(state, request, order => new
        {
            isVerified = order.CodeVerified,
            activationCode = order.CodeSentAt is null ? null : new { phoneNumber = order.ReceiverPhone, leftTime = SecondsUntilResend(order) },
        }));
        validate.MapPost("/check_resend_code_timeout", (CodeRequest request, StandInState state) => WithOrder(state, request, order => new
        {
            resendTimeout = new { value = SecondsUntilResend(order), isAvailableResend = SecondsUntilResend(order) == 0 },
        }));
        validate.MapPost("/generate_code", (CodeRequest request, StandInState state) =>
        {
            if (!state.Orders.TryGetValue(request.OrderNumber, out var order))
                return Alert($"Заказ {request.OrderNumber} не найден", 404);
            if (!order.ByCode || request.PhoneNumber != order.ReceiverPhone)
                return Results.Json(new { alerts = new[] { new { type = "danger", msg = "Этот номер не указан получателем заказа" } } });
            if (SecondsUntilResend(order) > 0)
                return Results.Json(new { alerts = new[] { new { type = "danger", msg = "Код уже отправлен, повторите позже", errorCode = "resend_timeout" } } });

            order.PickupCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            order.CodeSentAt = DateTimeOffset.UtcNow;
            state.Send(order.ReceiverPhone, "sms", $"Код выдачи заказа {order.Number}: {order.PickupCode}");
            return Results.Json(new
            {
                status = "IN_PROGRESS",
                channel = "SMS",
                messageId = StandInState.NewId(),
                resendTimeout = new { value = (int)ResendTimeout.TotalSeconds, isAvailableResend = false },
            });
        });
        validate.MapPost("/verify_code", (CodeRequest request, StandInState state) => WithOrder(state, request, order =>
        {
            order.CodeVerified |= order.PickupCode is not null && order.PickupCode == request.VerificationCode?.Trim();
            return order.CodeVerified
                ? (object)new { isVerified = true }
                : new { alerts = new[] { new { type = "danger", msg = "Введён неверный код" } } };
        }));

        gateway.MapPost("/printDocuments.action", (PrintRequest request, StandInState state) =>
            state.Orders.TryGetValue(request.OrderNumber, out var order)
                ? Results.File(Pdf.Page(
                    [$"Waybill {order.Number} ({request.Template ?? "tpl_russia"}, copies: {Math.Max(1, request.CopiesCount)})",
                     $"Places: {order.Places.Count}, weight {order.Places.Sum(p => p.WeightKg):0.##} kg",
                     $"Cash on delivery: {order.AmountDue:0.##} RUB"], null), "application/pdf")
                : Alert($"Заказ {request.OrderNumber} не найден", 404));
        gateway.MapPost("/print/barcode", (PrintRequest request, StandInState state) =>
            state.Orders.TryGetValue(request.OrderNumber, out var order)
                ? Results.File(Pdf.Page([$"[CDK]{order.Number} ({request.Format ?? "A6"})"], order.Number), "application/pdf")
                : Alert($"Заказ {request.OrderNumber} не найден", 404));
    }

    /// <summary>The order as the gateway gives it (details and journal rows alike).</summary>
    public static object ToJson(StandInOrder order, StandInState state)
    {
        var receiverLocation = Location(state, order.OfficeUuid, order.ReceiverCity);
        var senderLocation = Location(state, order.SenderOfficeUuid, order.SenderCity);
        return new
        {
            number = order.Number,
            uuid = order.Uuid,
            barcode = "[CDK]" + order.Number,
            status = new { code = order.StatusCode, name = order.Status },
            shelf = order.Shelf,
            officeCode = state.FindOffice(order.OfficeUuid)?.Code,
            // A created order, and one taken in by its sender's office, still lies there.
            placement = order.StatusCode is 1 or 3 ? senderLocation : receiverLocation,
            places = order.Places.Select(p => new { barcode = "[ITM]" + p.Barcode, weightKg = p.WeightKg, accepted = p.Accepted }),
            sender = new { name = order.SenderName, phone = order.SenderPhone, city = order.SenderCity, location = senderLocation },
            receiver = new { name = order.ReceiverName, phone = order.ReceiverPhone, city = order.ReceiverCity, location = receiverLocation },
            tariff = order.TariffName,
            orderTypeCode = order.OrderTypeCode,
            amountDue = order.AmountDue,
            deliveryFeatures = order.DeliveryFeatures,
            responsibleOffice = receiverLocation,
            plannedDeliveryDate = order.CreatedAt.AddDays(5).ToString("dd.MM.yyyy"),
            createdAt = order.CreatedAt,
        };
    }

    /// <summary>"CODE, city, address" of a pick-up point, as EK5 formats an office; the city alone without one.</summary>
    private static string Location(StandInState state, string? officeUuid, string city) =>
        state.FindOffice(officeUuid) is { } point ? $"{point.Code}, {city}, {point.Address}" : city;

    /// <summary>A created order whose sender hands it in at this office, or one already taken in there.</summary>
    private static bool AtSenderDesk(StandInOrder order, HttpContext http) =>
        order.StatusCode is 1 or 3 && order.SenderOfficeUuid == GatewayEndpoints.Current(http).OfficeUuid;

    /// <summary>
    /// Accepts places of an order delivered to this office, or handed in here by its sender; once all
    /// are in, the order is met at the office or taken in at the sender's office.
    /// </summary>
    private static IResult Accept(StandInState state, HttpContext http, StandInOrder? order, Func<StandInOrder, IEnumerable<CargoPlace>> places, string notFound)
    {
        if (order is null)
            return Alert(notFound, 404);
        var senderDesk = AtSenderDesk(order, http);
        if (order.OfficeUuid != GatewayEndpoints.Current(http).OfficeUuid && !senderDesk)
            return Alert($"Заказ {order.Number} едет в другой офис", 422);
        if (FinalStatusCodes.Contains(order.StatusCode))
            return Alert($"Заказ {order.Number} в статусе «{order.Status}»", 422);

        try
        {
            lock (order)
            {
                foreach (var place in places(order).ToList())
                    place.Accepted = true;
                if (order.Places.All(p => p.Accepted) && senderDesk)
                    (order.StatusCode, order.Status) = (3, "Принят в офисе отправителя");
                else if (order.Places.All(p => p.Accepted) && order.StatusCode is not (12 or 18))
                    (order.StatusCode, order.Status) = (13, "Встречено в оф.-получателе");
            }
        }
        catch (BadHttpRequestException ex)
        {
            return Alert(ex.Message, 422);
        }

        return Results.Json(ToJson(order, state));
    }

    private static IResult WithOrder(StandInState state, CodeRequest request, Func<StandInOrder, object> answer) =>
        state.Orders.TryGetValue(request.OrderNumber, out var order) ? Results.Json(answer(order)) : Alert($"Заказ {request.OrderNumber} не найден", 404);

    private static int SecondsUntilResend(StandInOrder order) =>
        order.CodeSentAt is { } sent ? Math.Max(0, (int)Math.Ceiling((sent + ResendTimeout - DateTimeOffset.UtcNow).TotalSeconds)) : 0;

    public static IResult Alert(string message, int statusCode) =>
        Results.Json(new { alerts = new[] { new { type = "danger", msg = message } } }, statusCode: statusCode);
}

/// <summary>A one-page PDF with lines of text and, when given digits, bars drawn from them.</summary>
public static class Pdf
{
    public static byte[] Page(IReadOnlyList<string> lines, string? barcodeDigits)
    {
        var content = new StringBuilder("BT /F1 12 Tf 20 380 Td 16 TL\n");
        foreach (var line in lines)
            content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '\n");
        content.Append("ET\n");
        var x = 20;
        foreach (var digit in barcodeDigits ?? "")
        {
            var width = 1 + (digit - '0') % 3;
            content.Append($"{x} 250 {width} 80 re f\n");
            x += width + 2;
        }

        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 298 420] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {Encoding.ASCII.GetByteCount(content.ToString())} >>\nstream\n{content}endstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = Encoding.ASCII.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
