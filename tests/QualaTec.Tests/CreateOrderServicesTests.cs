/*
 * Runs the create-order services against the fixture's backend. Each test starts a program on a
 * new database and signs in as an operator at SPB506. The tests follow the wizard's order: find
 * cities, offices and contragents, quote tariffs for a route, price an order with box, insurance
 * and extras, then create it and take it through receiving. The class-wide fixture's State is read
 * directly to see what the backend stored, so the refusal test compares the order count before and
 * after instead of assuming an empty store.
 */
using Microsoft.Extensions.DependencyInjection;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;

namespace QualaTec.Tests;

/// <summary>The create-order services of the wizard against the stand-in, signed in at SPB506.</summary>
public sealed class CreateOrderServicesTests(Ek5StandInFixture standIn) : IClassFixture<Ek5StandInFixture>
{
    /// <summary>
    /// Fixed UUIDs of cities and offices the backend knows. Requests and assertions use them to
    /// name the two ends of a route.
    /// </summary>
    private const string Moscow = "c1000000-0000-4000-8000-000000000001";
    private const string SaintPetersburg = "c1000000-0000-4000-8000-000000000002";
    private const string Khabarovsk = "c1000000-0000-4000-8000-000000000003";
    private const string Spb506 = "b2d7a4e9-8c61-4f0b-a3e2-5d9c7f1e4a02";
    private const string Khb12 = "6f0e1c52-3b1a-4a43-9d55-1f2a0c7b8e01";

    /// <summary>
    /// Starts a program on its own new database and signs in without remembering the password. The
    /// caller owns the returned provider and disposes it.
    /// </summary>
    private async Task<ServiceProvider> SignedInAsync()
    {
        var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        await services.GetRequiredService<IEk5AuthService>().LoginAsync("petrov@torrirel.ru", "Sklad-77", rememberPassword: false);
        return services;
    }

    [Fact]
    public async Task CitySearchFindsByThreeLettersAndTheProfileCity()
    {
        await using var services = await SignedInAsync();
        var locality = services.GetRequiredService<ILocalityService>();

        // Three letters of a city name find exactly one city, with its UUID, chip label, numeric
        // code and country.
        var city = Assert.Single(await locality.SearchCitiesAsync("хаб"));
        Assert.Equal((Khabarovsk, "Хабаровск", "1003", "RU"), (city.Uuid, city.ChipLabel, city.Ek4Code, city.CountryCode));
        var profile = await services.GetRequiredService<IEk5AuthService>().GetCurrentUserProfileAsync();
        // Searching by the signed-in profile's office city, with a limit of 10, finds Saint
        // Petersburg. Two letters return nothing, so a search needs at least three.
        Assert.Equal(SaintPetersburg, Assert.Single(await locality.SearchCitiesAsync(profile!.OfficeCity!, 10)).Uuid);
        Assert.Empty(await locality.SearchCitiesAsync("ха"));
    }

    [Fact]
    public async Task OfficesOfACityAreThoseThatTakeTheWeight()
    {
        await using var services = await SignedInAsync();

        // Offices are filtered by city code, service and weight. At 12 kg exactly the two listed
        // offices qualify, and MSK25's range of 5 to 100 kg covers it.
        var offices = await services.GetRequiredService<IOfficeAutocompleteService>().SearchAsync(
            new OfficeAutocompleteRequest { CityCode = "1001", GeneralServiceId = "gs-136", WeightKg = 12m });

        Assert.Equal(["MSK1", "MSK25"], offices.Select(o => o.Code));
        // The list label joins the office code and address with a middle dot.
        Assert.Equal(("MSK25 · Складочная ул., 25", 5m, 100m), (offices[1].ListLabel, offices[1].WeightMin, offices[1].WeightMax));
    }

    [Fact]
    public async Task ContragentIsFoundByPhoneAndACreatedOneIsFoundToo()
    {
        await using var services = await SignedInAsync();
        var search = services.GetRequiredService<IContragentAutocompleteService>();

        // A fragment of the phone digits is enough to find the sender in their city, along with
        // passport series and number.
        var sender = Assert.Single(await search.SearchAsync(new() { PhoneDigits = "921345", CityUuid = SaintPetersburg }));
        Assert.Equal(("Соколов Андрей Викторович", "+79213456789", "4012", "345678"),
            (sender.ContragentName, sender.PrimaryPhone, sender.PassportSeries, sender.PassportNumber));

        // A newly created individual is found by phone as a receiver in Khabarovsk (code 1003),
        // where it was created, but not in Moscow. Search is therefore limited to the given city.
        var created = await services.GetRequiredService<IContragentCreateService>().CreateIndividualAsync(
            new() { Name = "Новикова Вера Павловна", PhoneNationalDigits = "9991234567", CityEk4Code = "1003", CityName = "Хабаровск" });
        var found = Assert.Single(await search.SearchAsync(
            new() { PhoneDigits = "9991234567", CityUuid = Khabarovsk, ClientType = ContragentClientType.Receiver }));
        Assert.Equal((created.ContragentId, "Новикова Вера Павловна"), (found.ContragentId, found.ContragentName));
        Assert.Empty(await search.SearchAsync(new() { PhoneDigits = "9991234567", CityUuid = Moscow }));
    }

    [Fact]
    public async Task QuotesOfARouteGrowWithDistanceAndAirIsFaster()
    {
        await using var services = await SignedInAsync();
        var quotes = services.GetRequiredService<IOrderTariffQuoteService>();
        // Both routes start at the SPB506 office with the same parcel, so only the receiver city
        // differs.
        OrderTariffQuoteRequest Route(string to) => new()
        {
            SenderCityUuid = SaintPetersburg, SenderOfficeUuid = Spb506, ReceiverCityUuid = to,
            WeightKg = 2m, LengthCm = 20m, WidthCm = 15m, HeightCm = 10m,
        };

        var far = await quotes.GetAvailableTariffsAsync(Route(Khabarovsk));
        var near = await quotes.GetAvailableTariffsAsync(Route(Moscow));

        // Codes are sorted as strings, which puts 62 after 483. The far route offers exactly these
        // seven tariffs.
        Assert.Equal(["136", "137", "234", "368", "482", "483", "62"], far.Select(q => q.Code).Order());
        // Tariff 136 costs more to the farther city. The air express 483 has a shorter minimum
        // duration than 136.
        Assert.True(far.Single(q => q.Code == "136").Cost > near.Single(q => q.Code == "136").Cost);
        var express = far.Single(q => q.Code == "483");
        Assert.True(express.IsAir && express.IsExpressToWarehouse && express.DurationMin < far.Single(q => q.Code == "136").DurationMin);
        // Tariff 482 is flagged as to-door in the API quote, and 234 has IsPosylochka set.
        Assert.True(far.Single(q => q.Code == "482").QuoteIsToDoorFromApi);
        Assert.True(far.Single(q => q.Code == "234").IsPosylochka);
    }

    [Fact]
    public async Task CalculationGivesBoxInsuranceExtrasAndATotalThatFollowsTheDeclaredCost()
    {
        await using var services = await SignedInAsync();
        var calculation = services.GetRequiredService<IOrderCalculationService>();
        // Every request is the same apart from the declared cost: tariff 234 between the two
        // offices with two units of bubble wrap.
        Task<OrderCalculationResult> Calculate(decimal declared) => calculation.CalculateAsync(new()
        {
            TariffTypeCode = "234", CalcMode = "WAREHOUSE_TO_WAREHOUSE", SenderCityUuid = SaintPetersburg, SenderOfficeUuid = Spb506,
            ReceiverCityUuid = Khabarovsk, WeightKg = 2m, LengthCm = 20m, WidthCm = 15m, HeightCm = 10m, DeclaredCost = declared,
            AdditionalServices = [new() { Alias = "BUBBLE_WRAP", ParameterValue = "2" }],
        });

        var low = await Calculate(10_000m);
        var high = await Calculate(30_000m);

        // Tariff 234 adds a mandatory box of 55. Insurance is 100, with a minimum declared cost of
        // 1000. Bubble wrap is the single extra line at 80, and it comes back selected as a
        // packaging catalog item.
        Assert.Equal(("POSYLOCHKA_S", 55m), (low.MandatoryBox!.Code, low.MandatoryBox.Fee));
        Assert.Equal((100m, 1000m), (low.Insurance!.Fee, low.Insurance.MinDeclaredCost));
        Assert.Equal(("BUBBLE_WRAP", 80m), (Assert.Single(low.ExtraLines).Code, low.ExtraLines[0].Cost));
        Assert.Contains(low.AdditionalServices, s => s is { Code: "BUBBLE_WRAP", Selected: true, IsPackagingCatalogItem: true });
        // The total is delivery plus box, insurance and extras. With only the declared cost raised
        // from 10,000 to 30,000, the total rises by 200.
        Assert.Equal(low.DeliveryCost + 55m + 100m + 80m, low.TotalCost);
        Assert.Equal(low.TotalCost + 200m, high.TotalCost);
    }

    /// <summary>
    /// Builds a request from SPB506 to the KHB12 office. The sender phone is given in display
    /// format. The default sender contragent id makes the sender the payer; passing null removes
    /// the payer.
    /// </summary>
    private static OrderCreateRequest Order(string receiverName, string receiverPhone, string? senderContragentId = "a5000000-0000-4000-8000-000000000001") => new()
    {
        TariffTypeCode = "136", SenderCityUuid = SaintPetersburg, SenderOfficeUuid = Spb506, ReceiverCityUuid = Khabarovsk,
        SenderContragentId = senderContragentId, SenderName = "Соколов Андрей Викторович", SenderPhoneDigits = "+7 (921) 345-67-89",
        ReceiverName = receiverName, ReceiverPhoneDigits = receiverPhone, ReceiverOfficeUuid = Khb12,
        WeightKg = 2m, LengthCm = 20m, WidthCm = 15m, HeightCm = 10m, DeclaredCost = 5000m, PackageDescription = "Книги",
    };

    [Fact]
    public async Task CreatedOrderIsFoundByItsNewNumberWithThePriceTheSenderOwes()
    {
        await using var services = await SignedInAsync();
        // This quote omits the sender office, yet its total must equal the amount later due on the
        // created order.
        var quote = await services.GetRequiredService<IOrderCalculationService>().CalculateAsync(new()
        {
            TariffTypeCode = "136", CalcMode = "WAREHOUSE_TO_WAREHOUSE", SenderCityUuid = SaintPetersburg, ReceiverCityUuid = Khabarovsk,
            WeightKg = 2m, LengthCm = 20m, WidthCm = 15m, HeightCm = 10m, DeclaredCost = 5000m,
        });

        var result = await services.GetRequiredService<IOrderCreateService>().CreateAsync(Order("Смирнова Ольга Викторовна", "9140000001"));

        Assert.True(result.Success, result.Message);
        // New order numbers start with 14.
        Assert.StartsWith("14", result.OrderNumber);
        var order = await services.GetRequiredService<IOrderService>().LoadDetailsAsync(result.OrderNumber!);
        // The new order has status Created, sits at receiver office KHB12 and owes the quoted
        // total.
        Assert.Equal(("Создан", "KHB12", quote.TotalCost), (order!.Status, order.OfficeCode, order.AmountDue));
        // The sender's office, where it was handed in, gets the outbound desk card.
        Assert.True(OutboundOrderRules.ShouldUseOutboundCard(order, "SPB506", openedFromCreateOrder: true));
        var stored = standIn.State.Orders[result.OrderNumber!];
        // The backend stored the sender as payer. Both phones are normalized to +7 plus ten
        // digits, whether they were given formatted or as bare digits.
        Assert.Equal((result.OrderId, true, "+79213456789", "+79140000001"), (stored.Uuid, stored.SenderPays, stored.SenderPhone, stored.ReceiverPhone));

        // Taken in and shelved at the sender's office, it stays the sender's order there.
        var receiving = services.GetRequiredService<IReceivingService>();
        await receiving.AcceptSinglePlaceOrderAsync(result.OrderNumber!);
        // Accepting the single-place order and shelving it at 0-0001 changes its status to
        // accepted at the sender office and records the shelf.
        await receiving.RegisterOnShelfAsync(result.OrderNumber!, "0-0001");
        var taken = await services.GetRequiredService<IOrderService>().LoadDetailsAsync(result.OrderNumber!);
        Assert.Equal(("Принят в офисе отправителя", "0-0001"), (taken!.Status, taken.Shelf));
        // The card choice still holds after receiving, this time without the create-order flag.
        Assert.True(OutboundOrderRules.ShouldUseOutboundCard(taken, "SPB506", openedFromCreateOrder: false));
    }

    [Fact]
    public async Task CreationIsRefusedWithoutReceiverOrPayer()
    {
        await using var services = await SignedInAsync();
        var create = services.GetRequiredService<IOrderCreateService>();
        // The count is taken first because orders created by other tests in this class remain in
        // the fixture.
        var count = standIn.State.Orders.Count;

        var noReceiver = await create.CreateAsync(Order("", ""));
        Assert.False(noReceiver.Success);
        // A missing receiver gives exactly one alert, and Message repeats that first alert.
        Assert.Equal(["Не указан получатель: ФИО и телефон"], noReceiver.Alerts);
        Assert.Equal(noReceiver.Alerts[0], noReceiver.Message);

        var noPayer = await create.CreateAsync(Order("Смирнова Ольга Викторовна", "9140000001", senderContragentId: null));
        // A null sender contragent fails with a message telling the operator to pick the sender
        // from the phone search, since the payer is the sender.
        Assert.Equal((false, "Плательщик = отправитель: найдите отправителя по телефону и выберите из списка."), (noPayer.Success, noPayer.Message));
        // Neither refused request added an order.
        Assert.Equal(count, standIn.State.Orders.Count);
    }
}
