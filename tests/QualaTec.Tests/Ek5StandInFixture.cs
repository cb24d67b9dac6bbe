using Ek5StandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Options;
using QualaTec.Infrastructure.Db;
using QualaTec.Infrastructure.Db.Services;
using QualaTec.Infrastructure.Ek5;

namespace QualaTec.Tests;

/// <summary>The EK5 stand-in on a free loopback port, and the program's services pointed at it.</summary>
public sealed class Ek5StandInFixture : IAsyncLifetime
{
    private WebApplication _app = null!;

    public string Url { get; private set; } = null!;

    public StandInState State => _app.Services.GetRequiredService<StandInState>();

    public async Task InitializeAsync()
    {
        _app = StandInHost.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>A new database file in its own folder (the SSO cookie jar is kept beside it).</summary>
    public static string NewDatabasePath()
    {
        var folder = Directory.CreateTempSubdirectory("qualatec-").FullName;
        return Path.Combine(folder, "office.db");
    }

    /// <summary>The services as the program registers them, over the given database file.</summary>
    public async Task<ServiceProvider> StartProgramAsync(string databasePath)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Ek5:GatewayUrl"] = Url,
            ["Ek5:SsoRealmUrl"] = Url + "/auth/realms/torrirel_sso",
            ["Ek5:OAuthClientId"] = "ek5-desk",
            ["Ek5:InternetCheckUrl"] = Url,
        }).Build();
        var services = new ServiceCollection()
            .Configure<DatabaseOptions>(o => o.ConnectionString = $"Data Source={databasePath};Pooling=False")
            .AddQualaTecDatabase()
            .AddQualaTecEk5(configuration)
            .AddSingleton<ITrainingModeContext, TrainingMode>()
            .BuildServiceProvider();
        await services.GetRequiredService<DatabaseInitializer>().EnsureCreatedAsync();
        return services;
    }

    /// <summary>Signs in as the office employee without 2FA (petrov, SPB506) or with it (ivanova, KHB12).</summary>
    public async Task SignInAsync(IServiceProvider services, bool khabarovsk)
    {
        var auth = services.GetRequiredService<IEk5AuthService>();
        if (!khabarovsk)
        {
            await auth.LoginAsync("petrov@torrirel.ru", "Sklad-77", rememberPassword: false);
            return;
        }

        await auth.LoginAsync("ivanova@torrirel.ru", "Parol-2026", rememberPassword: false);
        await auth.SubmitTwoFactorAsync(LastCode("+79990001122"));
    }

    /// <summary>The last one-time code the stand-in "sent" to this phone.</summary>
    public string LastCode(string phone) => State.Outbox.Last(m => m.To == phone).Text[^6..];

    /// <summary>The work/training switch, which the App's shell owns.</summary>
    private sealed class TrainingMode : ITrainingModeContext
    {
        public bool IsTraining { get; private set; }

        public void SetIsTraining(bool isTraining) => IsTraining = isTraining;
    }
}
