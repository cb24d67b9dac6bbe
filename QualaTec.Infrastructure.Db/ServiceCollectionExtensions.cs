/*
 * Registers the database layer for dependency injection: a context factory configured for SQLite,
 * the scoped data services, and a single shared DatabaseInitializer.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Options;
using QualaTec.Infrastructure.Db.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace QualaTec.Infrastructure.Db;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddQualaTecDatabase(this IServiceCollection services)
    {
        services.AddDbContextFactory<QualaTecDbContext>((sp, options) =>
        {
            // The connection string is read from DatabaseOptions when the context options are
            // built, not when this registration method runs.
            var databaseOptions = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<DatabaseOptions>>().Value;
            options.UseSqlite(databaseOptions.ConnectionString);
        });

        // Each service gets one instance per DI scope, while the initializer is a singleton shared
        // across the app.
        services.AddScoped<IActionLogService, ActionLogService>();
        services.AddScoped<IFittingOrderService, FittingOrderService>();
        services.AddScoped<IPopularCityService, PopularCityService>();
        services.AddScoped<IPopularPackageDescriptionService, PopularPackageDescriptionService>();
        services.AddScoped<ICreateOrderDraftService, CreateOrderDraftService>();
        services.AddSingleton<DatabaseInitializer>();

        return services;
    }
}
