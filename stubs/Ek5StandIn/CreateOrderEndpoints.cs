// Stand-in for the EK5 create-order calls of backend-gw (not the real back office): city search,
// pick-up points of a city, contragents (clients), tariff quotes and price calculation from the
// tariff table, and order creation into StandInState.Orders.
using System.Globalization;

namespace Ek5StandIn;

/// <summary>A city of the catalogue; the coordinates give the distance that prices and terms grow with.</summary>
public sealed class City
{
    public required string Uuid { get; init; }
    public required string Name { get; init; }
    public required string ShortName { get; init; }
    public required string Ek4Code { get; init; }
    public string CountryCode { get; init; } = "RU";
    public double Lat { get; init; }
    public double Lon { get; init; }
}

/// <summary>A pick-up point or parcel locker of a city, with the weights it takes.</summary>
public sealed class PickupPoint
{
    public required string Uuid { get; init; }
    public required string Code { get; init; }
    public required string CityCode { get; init; }
    public required string Name { get; init; }
    public required string Address { get; init; }
    /// <summary>PVZ or POSTAMAT.</summary>
    public string Type { get; init; } = "PVZ";
    public decimal WeightMin { get; init; }
    public decimal WeightMax { get; init; }
    public bool HandOut { get; init; } = true;
    public bool Reception { get; init; } = true;
}

/// <summary>A client of the back office; the desk finds it by phone in its city.</summary>
public sealed class Contragent
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>+7 and ten digits.</summary>
    public required string Phone { get; init; }
    public required string CityCode { get; init; }
    public string? PassportSeries { get; init; }
    public string? PassportNumber { get; init; }
}

/// <summary>One line of the tariff table: mode, transport, limits and rates.</summary>
public sealed class Tariff
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required string ModeCode { get; init; }
    public required string ModeName { get; init; }
    /// <summary>WAREHOUSE_TO_WAREHOUSE, WAREHOUSE_TO_DOOR or WAREHOUSE_TO_POSTAMAT.</summary>
    public required string CalcMode { get; init; }
    public required string GeneralServiceId { get; init; }
    public required string Transport { get; init; }
    public decimal MaxWeightKg { get; init; }
    public decimal BaseCost { get; init; }
    public decimal PerKg { get; init; }
    public decimal Per1000Km { get; init; }
    public int KmPerDay { get; init; }
    public int ExtraDays { get; init; }
    /// <summary>Only between private persons, in a branded box (mandatory box line).</summary>
    public bool PrivateOnly { get; init; }
    public bool BoxRequired { get; init; }

    public bool ToDoor => CalcMode == "WAREHOUSE_TO_DOOR";

    /// <summary>The kind of pick-up point the tariff delivers to.</summary>
    public string PointType => CalcMode == "WAREHOUSE_TO_POSTAMAT" ? "POSTAMAT" : "PVZ";
}

/// <summary>An additional service: packaging, surcharges; the price is per unit of its parameter.</summary>
public sealed class ExtraService
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public decimal Price { get; init; }
    public List<string> GroupCodes { get; init; } = [];
    public string? ParameterCode { get; init; }
}

/// <summary>A branded box of a tariff that requires one.</summary>
public sealed class PackageBox
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public decimal LengthCm { get; init; }
    public decimal WidthCm { get; init; }
    public decimal HeightCm { get; init; }
    public decimal MaxWeightKg { get; init; }
    public decimal Fee { get; init; }
}

/// <summary>Insurance: a rate of the declared cost, never below the minimum declared cost.</summary>
public sealed class InsuranceRule
{
    public decimal Rate { get; init; }
    public decimal MinDeclaredCost { get; init; }
}

public static class CreateOrderEndpoints
{
    public sealed record QuoteRequest(
        string? SenderCityUuid, string? ReceiverCityUuid, decimal WeightKg, decimal LengthCm, decimal WidthCm, decimal HeightCm,
        List<string>? AdditionalServiceAliases, bool SenderIsPrivatePerson = true, bool ReceiverIsPrivatePerson = true);

    public sealed record CalcMode(string? Code);

    public sealed record Selection(string? Alias, string? ParameterValue);

    public sealed record CalcRequest(
        string? Type, CalcMode? Mode, string? SenderCityUuid, string? ReceiverCityUuid, decimal WeightKg, decimal LengthCm,
        decimal WidthCm, decimal HeightCm, decimal? DeclaredCost, List<string>? AdditionalServiceAliases, List<Selection>? AdditionalServices);

    public sealed record ContragentSearch(string? PhoneDigits, string? CityUuid, int Limit = 30);

    public sealed record ContragentCreate(string? Name, string? Phone, string? CityCode);

    public sealed record CreateRequest(
        string? TariffTypeCode, string? SenderCityUuid, string? SenderOfficeUuid, string? ReceiverCityUuid,
        string? SenderName, string? SenderPhone, string? ReceiverName, string? ReceiverPhone, bool ReceiverToDoor,
        string? ReceiverDoorAddress, string? ReceiverOfficeUuid, string? PayerType, string? PayerContragentId,
        string? SenderContragentId, string? ReceiverContragentId, decimal WeightKg, decimal LengthCm, decimal WidthCm,
        decimal HeightCm, decimal? DeclaredCost, List<Selection>? AdditionalServices);

    public static void Map(WebApplication app)
    {
        var gateway = GatewayEndpoints.Group(app);
        gateway.MapGet("/catalog/suggest-v4", (string? query, int? limit, StandInState state) =>
            Results.Json(SearchCities(state, query?.Trim() ?? "").Take(limit ?? 30)
                .Select(c => new { uuid = c.Uuid, name = c.Name, shortName = c.ShortName, ek4Code = c.Ek4Code, countryCode = c.CountryCode })));

        gateway.MapGet("/personal/office-autocomplete", (HttpRequest http, StandInState state) =>
        {
            var q = http.Query;
            var tariff = state.Seed.Tariffs.FirstOrDefault(t => t.GeneralServiceId == q["generalServiceId"]);
            if (tariff is null || tariff.ToDoor)
                return Alert("Услуга не доставляет в пункт выдачи");

            var weight = Number(q["weight"]);
            var term = q["term"].ToString().Trim();
            var points = state.Seed.PickupPoints
                .Where(p => p.CityCode == q["cityCode"]
                            && p.Type == tariff.PointType
                            && weight >= p.WeightMin && weight <= p.WeightMax
                            && (q["isHandOut"] != "true" || p.HandOut)
                            && (q["isReception"] != "true" || p.Reception)
                            && (term.Length < 2 || $"{p.Code} {p.Name} {p.Address}".Contains(term, StringComparison.OrdinalIgnoreCase)))
                .Take(int.TryParse(q["limit"], out var limit) ? limit : 30);
            return Results.Json(points.Select(p => new
            {
                officeId = p.Uuid, code = p.Code, name = p.Name, address = p.Address, type = p.Type,
                weightMin = p.WeightMin, weightMax = p.WeightMax,
            }));
        });

        gateway.MapPost("/catContractor/search", (ContragentSearch request, StandInState state) =>
        {
            var city = state.Seed.Cities.FirstOrDefault(c => c.Uuid == request.CityUuid);
            var digits = request.PhoneDigits ?? "";
            if (city is null || digits.Length < 3)
                return Alert("Укажите город и не меньше трёх цифр телефона");
            return Results.Json(state.Contragents.Values
                .Where(c => c.CityCode == city.Ek4Code && c.Phone[2..].Contains(digits, StringComparison.Ordinal))
                .OrderBy(c => c.Name, StringComparer.Ordinal)
                .Take(request.Limit)
                .Select(c => new
                {
                    contragentId = c.Id, contragentName = c.Name, primaryPhone = c.Phone,
                    passportSeries = c.PassportSeries, passportNumber = c.PassportNumber,
                }));
        });

        gateway.MapPost("/catContractor/create", (ContragentCreate request, StandInState state) =>
        {
            var alerts = new List<string>();
            if ((request.Name?.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length ?? 0) < 2)
                alerts.Add("Укажите фамилию и имя клиента");
            if (request.Phone is not { Length: 10 } || !request.Phone.All(char.IsAsciiDigit))
                alerts.Add("Телефон клиента — десять цифр после +7");
            if (state.Seed.Cities.All(c => c.Ek4Code != request.CityCode))
                alerts.Add("Город клиента не найден");
            if (alerts.Count > 0)
                return Alert([.. alerts]);

            var contragent = new Contragent
            {
                Id = Guid.NewGuid().ToString(), Name = request.Name!.Trim(), Phone = "+7" + request.Phone, CityCode = request.CityCode!,
            };
            state.Contragents[contragent.Id] = contragent;
            return Results.Json(new { contragentId = contragent.Id });
        });

        gateway.MapPost("/auto-order-task/task/quoteBatch", (QuoteRequest request, StandInState state) =>
        {
            var from = state.Seed.Cities.FirstOrDefault(c => c.Uuid == request.SenderCityUuid);
            var to = state.Seed.Cities.FirstOrDefault(c => c.Uuid == request.ReceiverCityUuid);
            if (from is null || to is null || request.WeightKg <= 0)
                return Alert("Укажите города отправителя и получателя и вес");

            var surcharge = (request.AdditionalServiceAliases ?? [])
                .Sum(a => state.Seed.Services.FirstOrDefault(s => s.Code == a)?.Price ?? 0m);
            var km = DistanceKm(from, to);
            var tariffs = state.Seed.Tariffs
                .Where(t => request.WeightKg <= t.MaxWeightKg
                            && (!t.PrivateOnly || (request.SenderIsPrivatePerson && request.ReceiverIsPrivatePerson))
                            && (!t.BoxRequired || FindBox(state, t, request.LengthCm, request.WidthCm, request.HeightCm, request.WeightKg) is not null))
                .Select(t => new
                {
                    code = t.Code, name = t.Name, modeCode = t.ModeCode, modeName = t.ModeName, generalServiceId = t.GeneralServiceId,
                    cost = DeliveryCost(t, km, request.WeightKg, request.LengthCm, request.WidthCm, request.HeightCm) + surcharge,
                    durationMin = Days(t, km), durationMax = Days(t, km) + 1, transportType = t.Transport, calcMode = t.CalcMode,
                    quoteIsToDoorFromApi = t.ToDoor,
                })
                .OrderBy(t => t.cost);
            return Results.Json(new { tariffs });
        });

        gateway.MapPost("/calc/calculate/tariff", (CalcRequest request, StandInState state) =>
        {
            var tariff = state.Seed.Tariffs.FirstOrDefault(t => t.Code == request.Type);
            var from = state.Seed.Cities.FirstOrDefault(c => c.Uuid == request.SenderCityUuid);
            var to = state.Seed.Cities.FirstOrDefault(c => c.Uuid == request.ReceiverCityUuid);
            if (tariff is null || from is null || to is null || request.WeightKg <= 0)
                return Alert("Укажите тариф, города и вес");
            if (request.Mode?.Code != tariff.CalcMode)
                return Alert($"Режим {request.Mode?.Code} не подходит тарифу «{tariff.Name}»");
            if (request.WeightKg > tariff.MaxWeightKg)
                return Alert($"Тариф «{tariff.Name}» — не больше {tariff.MaxWeightKg:0.##} кг");

            var price = Calculate(state, tariff, from, to, request.WeightKg, request.LengthCm, request.WidthCm, request.HeightCm,
                request.DeclaredCost, request.AdditionalServiceAliases ?? [], request.AdditionalServices ?? []);
            if (tariff.BoxRequired && price.Box is null)
                return Alert($"Посылка не помещается ни в один короб тарифа «{tariff.Name}»");

            return Results.Json(new
            {
                deliveryCost = price.Delivery,
                totalCost = price.Total,
                insurance = new { name = "Страховка", required = true, minDeclaredCost = state.Seed.Insurance.MinDeclaredCost, fee = price.InsuranceFee },
                mandatoryBox = price.Box is null ? null : new { code = price.Box.Code, name = price.Box.Name, fee = price.Box.Fee },
                additionalServices = price.Services.Select(s => new
                {
                    code = s.Service.Code, name = s.Service.Name, selected = s.Selected, required = s.Required, price = s.Service.Price,
                    groupCodes = s.Service.GroupCodes, parameterCode = s.Service.ParameterCode,
                    parameterType = s.Service.ParameterCode is null ? null : "int", parameterValue = s.Value,
                }),
                extraLines = price.Services.Where(s => s.Selected).Select(s => new { code = s.Service.Code, name = s.Service.Name, cost = s.Cost }),
            });
        });

        gateway.MapPost("/order/create", (CreateRequest request, StandInState state) =>
        {
            var alerts = new List<string>();
            var tariff = state.Seed.Tariffs.FirstOrDefault(t => t.Code == request.TariffTypeCode);
            var from = state.Seed.Cities.FirstOrDefault(c => c.Uuid == request.SenderCityUuid);
            var to = state.Seed.Cities.FirstOrDefault(c => c.Uuid == request.ReceiverCityUuid);
            var office = state.Seed.PickupPoints.FirstOrDefault(p => p.Uuid == request.ReceiverOfficeUuid);
            if (tariff is null)
                alerts.Add($"Тариф {request.TariffTypeCode} не найден");
            if (from is null || state.Seed.PickupPoints.All(p => p.Uuid != request.SenderOfficeUuid))
                alerts.Add("Не указан город или офис отправителя");
            if (to is null)
                alerts.Add("Не указан город получателя");
            if (string.IsNullOrWhiteSpace(request.SenderName) || request.SenderPhone is not { Length: 10 })
                alerts.Add("Не указан отправитель: ФИО и телефон");
            if (string.IsNullOrWhiteSpace(request.ReceiverName) || request.ReceiverPhone is not { Length: 10 })
                alerts.Add("Не указан получатель: ФИО и телефон");
            if (request.PayerType != "SENDER" || request.PayerContragentId is null || !state.Contragents.ContainsKey(request.PayerContragentId))
                alerts.Add("Плательщик не найден");
            foreach (var id in new[] { request.SenderContragentId, request.ReceiverContragentId })
                if (id is not null && !state.Contragents.ContainsKey(id))
                    alerts.Add($"Контрагент {id} не найден");
            if (request.WeightKg <= 0 || (tariff is not null && request.WeightKg > tariff.MaxWeightKg))
                alerts.Add("Вес не подходит тарифу");
            if (tariff is not null && tariff.ToDoor != request.ReceiverToDoor)
                alerts.Add($"Тариф «{tariff.Name}» — {(tariff.ToDoor ? "до двери" : "до пункта выдачи")}");
            if (request.ReceiverToDoor && string.IsNullOrWhiteSpace(request.ReceiverDoorAddress))
                alerts.Add("Не указан адрес доставки");
            if (!request.ReceiverToDoor && (office is null || office.CityCode != to?.Ek4Code || !office.HandOut || office.Type != tariff?.PointType
                                            || request.WeightKg < office.WeightMin || request.WeightKg > office.WeightMax))
                alerts.Add("Пункт выдачи не найден в городе получателя или не принимает такой вес");
            foreach (var s in request.AdditionalServices ?? [])
                if (state.Seed.Services.All(x => x.Code != s.Alias) && state.Seed.Boxes.All(b => b.Code != s.Alias))
                    alerts.Add($"Неизвестная услуга {s.Alias}");
            if (tariff is { BoxRequired: true }
                && FindBox(state, tariff, request.LengthCm, request.WidthCm, request.HeightCm, request.WeightKg) is null)
                alerts.Add($"Посылка не помещается ни в один короб тарифа «{tariff.Name}»");
            if (alerts.Count > 0)
                return Alert([.. alerts]);

            // The sender pays the whole price at the desk: delivery, box, insurance and chosen services.
            var price = Calculate(state, tariff!, from!, to!, request.WeightKg, request.LengthCm, request.WidthCm, request.HeightCm,
                request.DeclaredCost, [], request.AdditionalServices ?? []);
            var number = state.NewOrderNumber();
            var order = new StandInOrder
            {
                Number = number,
                Uuid = Guid.NewGuid().ToString(),
                OfficeUuid = office?.Uuid ?? "",
                StatusCode = 1,
                Status = "Создан",
                Places = [new CargoPlace { Barcode = number + "01", WeightKg = request.WeightKg }],
                SenderName = request.SenderName!.Trim(),
                SenderPhone = "+7" + request.SenderPhone,
                SenderCity = from!.ShortName,
                SenderOfficeUuid = request.SenderOfficeUuid,
                ReceiverName = request.ReceiverName!.Trim(),
                ReceiverPhone = "+7" + request.ReceiverPhone,
                ReceiverCity = to!.ShortName,
                TariffName = tariff!.Name,
                DeliveryCharge = price.Total,
                SenderPays = true,
            };
            state.Orders[number] = order;
            return Results.Json(new { orderNumber = order.Number, orderUuid = order.Uuid });
        });
    }

    private sealed record ServiceLine(ExtraService Service, bool Selected, bool Required, string? Value)
    {
        public decimal Cost => Selected ? Service.Price * Quantity(Value) : 0m;
    }

    private sealed record Price(decimal Delivery, PackageBox? Box, decimal InsuranceFee, List<ServiceLine> Services)
    {
        public decimal Total => Delivery + (Box?.Fee ?? 0m) + InsuranceFee + Services.Sum(s => s.Cost);
    }

    /// <summary>
    /// Delivery by the tariff, its box, insurance of the declared cost (never below the minimum)
    /// and the services: those named by alias are required, the chosen ones cost per unit.
    /// </summary>
    private static Price Calculate(
        StandInState state, Tariff tariff, City from, City to, decimal weightKg, decimal l, decimal w, decimal h,
        decimal? declaredCost, List<string> aliases, List<Selection> selections)
    {
        var services = state.Seed.Services.Select(s =>
        {
            var selection = selections.FirstOrDefault(x => x.Alias == s.Code);
            var required = aliases.Contains(s.Code);
            return new ServiceLine(s, required || selection is not null, required, selection?.ParameterValue);
        }).ToList();
        var declared = Math.Max(declaredCost ?? 0m, state.Seed.Insurance.MinDeclaredCost);
        return new Price(
            DeliveryCost(tariff, DistanceKm(from, to), weightKg, l, w, h),
            FindBox(state, tariff, l, w, h, weightKg),
            Math.Round(declared * state.Seed.Insurance.Rate, 2),
            services);
    }

    /// <summary>
    /// Cities whose name begins with the query or has a word that does; a longer line that begins
    /// with the city's name (e.g. "Санкт-Петербург (78)") finds it too. Fewer than 3 letters find nothing.
    /// </summary>
    private static IEnumerable<City> SearchCities(StandInState state, string query) =>
        query.Length < 3
            ? []
            : state.Seed.Cities.Where(c =>
                c.Name.Split([' ', ',', '-'], StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                || c.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                || query.StartsWith(c.ShortName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Great-circle distance between two cities.</summary>
    private static double DistanceKm(City a, City b)
    {
        static double Rad(double deg) => deg * Math.PI / 180;
        var h = Math.Pow(Math.Sin(Rad(b.Lat - a.Lat) / 2), 2)
                + Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Pow(Math.Sin(Rad(b.Lon - a.Lon) / 2), 2);
        return 2 * 6371 * Math.Asin(Math.Sqrt(h));
    }

    /// <summary>Base plus rate per chargeable kilogram (the larger of weight and L×W×H/5000) plus rate per distance.</summary>
    private static decimal DeliveryCost(Tariff t, double km, decimal weightKg, decimal l, decimal w, decimal h)
    {
        var chargeable = Math.Max(weightKg, l * w * h / 5000m);
        return Math.Round(t.BaseCost + t.PerKg * Math.Ceiling(chargeable) + t.Per1000Km * (decimal)km / 1000m);
    }

    private static int Days(Tariff t, double km) => t.ExtraDays + (int)Math.Ceiling(km / t.KmPerDay);

    /// <summary>The smallest box of the table the parcel fits in, sides compared sorted.</summary>
    private static PackageBox? FindBox(StandInState state, Tariff t, decimal l, decimal w, decimal h, decimal weightKg)
    {
        if (!t.BoxRequired)
            return null;
        var dims = new[] { l, w, h }.OrderDescending().ToArray();
        return state.Seed.Boxes
            .Where(b => weightKg <= b.MaxWeightKg)
            .Where(b => new[] { b.LengthCm, b.WidthCm, b.HeightCm }.OrderDescending().Zip(dims).All(p => p.Second <= p.First))
            .OrderBy(b => b.LengthCm * b.WidthCm * b.HeightCm)
            .FirstOrDefault();
    }

    private static decimal Number(string? text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0m;

    private static decimal Quantity(string? text) => Number(text) is > 0 and var q ? q : 1m;

    private static IResult Alert(params string[] messages) =>
        Results.Json(new { alerts = messages.Select(m => new { type = "danger", msg = m }) }, statusCode: 400);
}
