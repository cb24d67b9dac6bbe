// Stand-in for the EK5 back office, its SSO and the vendor CRM (not the real services): the
// in-memory state, seeded from standin-data.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ek5StandIn;

public sealed class Employee
{
    public int UserId { get; init; }
    public required string Login { get; init; }
    public required string Password { get; init; }
    public bool TwoFactor { get; init; }
    public required string FullName { get; init; }
    public required string Phone { get; init; }
    public required string EmployeeUuid { get; init; }
    public required string OfficeUuid { get; init; }
}

/// <summary>One cargo place of an order; its barcode is the digits after "[ITM]".</summary>
public sealed class CargoPlace
{
    public required string Barcode { get; init; }
    public decimal WeightKg { get; init; }
    public bool Accepted { get; set; }
}

/// <summary>An order as the back office keeps it; status, shelf and payment change as the desk works.</summary>
public sealed class StandInOrder
{
    public required string Number { get; init; }
    public required string Uuid { get; init; }
    /// <summary>Office the order is delivered to (where it is issued).</summary>
    public required string OfficeUuid { get; init; }
    public int StatusCode { get; set; }
    public required string Status { get; set; }
    public string? Shelf { get; set; }
    public List<CargoPlace> Places { get; init; } = [];
    public required string SenderName { get; init; }
    public required string SenderPhone { get; init; }
    public required string SenderCity { get; init; }
    /// <summary>Office where the sender handed the order in, for orders created at a desk.</summary>
    public string? SenderOfficeUuid { get; init; }
    public required string ReceiverName { get; init; }
    public required string ReceiverPhone { get; init; }
    public required string ReceiverCity { get; init; }
    /// <summary>1 — internet shop, 3 — parcel.</summary>
    public string OrderTypeCode { get; init; } = "3";
    public string TariffName { get; init; } = "Посылка склад-склад";
    /// <summary>Cash on delivery for the goods and the delivery charge the receiver pays.</summary>
    public decimal PaymentForGoods { get; init; }
    public decimal DeliveryCharge { get; init; }
    public bool Paid { get; set; }
    /// <summary>The sender pays <see cref="AmountDue"/> at the desk (a sender debt); the receiver pays nothing.</summary>
    public bool SenderPays { get; init; }
    /// <summary>Delivery notes, e.g. "Примерка", "Частичная выдача".</summary>
    public List<string> DeliveryFeatures { get; init; } = [];
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>Issued by the receiver's pick-up code; otherwise by passport.</summary>
    public bool ByCode { get; init; } = true;
    public bool CodeVerified { get; set; }
    public string? PickupCode { get; set; }
    public DateTimeOffset? CodeSentAt { get; set; }

    public decimal AmountDue => Paid ? 0m : PaymentForGoods + DeliveryCharge;
}

public sealed class SeedData
{
    public required string ClientId { get; init; }
    public List<Employee> Employees { get; init; } = [];
    public List<StandInOrder> Orders { get; init; } = [];
    public List<City> Cities { get; init; } = [];
    public List<PickupPoint> PickupPoints { get; init; } = [];
    public List<Contragent> Contragents { get; init; } = [];
    public List<Tariff> Tariffs { get; init; } = [];
    public List<ExtraService> Services { get; init; } = [];
    public List<PackageBox> Boxes { get; init; } = [];
    public InsuranceRule Insurance { get; init; } = new();
}

/// <summary>One authorization request of a browser, from the login page to the code.</summary>
public sealed class LoginFlow
{
    public required string ClientId { get; init; }
    public required string RedirectUri { get; init; }
    public string? State { get; init; }
    public required string CodeChallenge { get; init; }
    public Employee? Employee { get; set; }
    public string Channel { get; set; } = "sms";
    public string? OtpCode { get; set; }
}

public sealed record AuthCode(Employee Employee, string ClientId, string RedirectUri, string CodeChallenge, DateTimeOffset ExpiresAt);

public sealed record IssuedToken(Employee Employee, DateTimeOffset ExpiresAt);

public sealed class StandInState
{
    public StandInState(SeedData seed)
    {
        Seed = seed;
        foreach (var order in seed.Orders)
            Orders[order.Number] = order;
        foreach (var contragent in seed.Contragents)
            Contragents[contragent.Id] = contragent;
    }

    public SeedData Seed { get; }

    public TimeSpan GatewayTokenLifetime { get; } = TimeSpan.FromHours(8);

    public ConcurrentDictionary<string, LoginFlow> Flows { get; } = new();

    /// <summary>SSO session cookie value → employee.</summary>
    public ConcurrentDictionary<string, Employee> SsoSessions { get; } = new();

    public ConcurrentDictionary<string, AuthCode> Codes { get; } = new();

    public ConcurrentDictionary<string, IssuedToken> SsoTokens { get; } = new();

    public ConcurrentDictionary<string, IssuedToken> GatewayTokens { get; } = new();

    /// <summary>Orders by number; the order services and the create-order wizard add to it.</summary>
    public ConcurrentDictionary<string, StandInOrder> Orders { get; } = new();

    /// <summary>Cash registers and shifts of the offices, payment drafts and payments.</summary>
    public CashDesk Cash { get; } = new();

    /// <summary>Messages "sent" to people (SMS, Telegram, push); each is also written to the console.</summary>
    public ConcurrentQueue<(string To, string Text)> Outbox { get; } = new();

    /// <summary>Contragents (clients) by id; the create-order wizard adds private persons.</summary>
    public ConcurrentDictionary<string, Contragent> Contragents { get; } = new();

    private long _lastOrderNumber = 1400000000;

    /// <summary>A number for a new order, apart from the seeded 11… and 12… ones.</summary>
    public string NewOrderNumber() => Interlocked.Increment(ref _lastOrderNumber).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static StandInState Load(string path) =>
        new(JsonSerializer.Deserialize<SeedData>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidOperationException($"Нет данных стенда: {path}"));

    /// <summary>An employee's office is one of the pick-up points.</summary>
    public PickupPoint? FindOffice(string? uuid) => Seed.PickupPoints.FirstOrDefault(o => o.Uuid == uuid);

    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public void Send(string to, string channel, string text)
    {
        Outbox.Enqueue((to, text));
        Console.WriteLine($"[{channel}] {to}: {text}");
    }
}
