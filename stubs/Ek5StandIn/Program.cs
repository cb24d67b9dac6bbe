// Stand-in for the EK5 back office (backend-gw), its SSO and the vendor CRM. It is not the real
// service: it keeps its state in memory, seeded from standin-data.json, and does the real work on
// that state. One-time codes it "sends" are written to its console.
//   dotnet run --project stubs/Ek5StandIn -- --urls http://127.0.0.1:5080
namespace Ek5StandIn;

public static class StandInHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]) && string.IsNullOrEmpty(builder.Configuration["ASPNETCORE_URLS"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(StandInState.Load(Path.Combine(AppContext.BaseDirectory, "standin-data.json")));

        var app = builder.Build();
        SsoEndpoints.Map(app);
        GatewayEndpoints.Map(app);
        OrderEndpoints.Map(app);
        CrmEndpoints.Map(app);
        CreateOrderEndpoints.Map(app);
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
