/*
 * Registers the gateway-facing services and their options in one call. The auth service and the
 * gateway client are singletons, so every consumer shares one session; the order, warehouse,
 * receiving, issue, code and print services are scoped, while the cash, payment, lookup and
 * order-creation services are singletons.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Options;
using QualaTec.Infrastructure.Ek5.Auth;
using QualaTec.Infrastructure.Ek5.Cashbox;
using QualaTec.Infrastructure.Ek5.Connectivity;
using QualaTec.Infrastructure.Ek5.Orders;

namespace QualaTec.Infrastructure.Ek5;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Сервисы ЭК5: вход (singleton — держит сессию), клиент backend-gw и сервисы заказов.
    /// Опции — секции «Ek5» и «Cache».
    /// Нужен <c>AddQualaTecDatabase</c>: вход пишет строки users и gateway_tokens.
    /// </summary>
    public static IServiceCollection AddQualaTecEk5(this IServiceCollection services, IConfiguration configuration)
    {
        // Binds the section named by Ek5Options.SectionName; its values are read through IOptions
        // when a service needs them.
        services.Configure<Ek5Options>(configuration.GetSection(Ek5Options.SectionName));
        services.AddSingleton<DpopKey>();
        // The auth service and the gateway client are singletons, so scoped services resolved in
        // any scope receive the same two instances.
        services.AddSingleton<IEk5AuthService, Ek5AuthService>();
        services.AddSingleton<IEk5GatewayClient, Ek5GatewayClient>();
        // The order, warehouse and print cache services read their TTLs from these options on each
        // call through IOptions.
        services.Configure<CacheOptions>(configuration.GetSection(CacheOptions.SectionName));
        // Scoped services get new instances per scope, and they open a DbContext from the factory
        // on each call rather than holding one.
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IWarehouseService, WarehouseService>();
        services.AddScoped<IReceivingService, ReceivingService>();
        services.AddScoped<IIssueService, IssueService>();
        services.AddScoped<ITorrirelCodeService, TorrirelCodeService>();
        services.AddScoped<IOrderPrintService, OrderPrintService>();
        // Both the print cache and the print service it depends on are scoped, so they are
        // resolved from the same scope.
        services.AddScoped<IOrderPrintCacheService, OrderPrintCacheService>();
        services.AddSingleton<ICashierShiftService, CashierShiftService>();
        services.AddSingleton<IPaymentInfoService, PaymentInfoService>();
        services.AddSingleton<IPaymentDebtService, PaymentDebtService>();
        services.AddSingleton<IPaymentDraftService, PaymentDraftService>();
        services.AddSingleton<IConnectivityService, ConnectivityService>();
        services.AddSingleton<ILocalityService, LocalityService>();
        services.AddSingleton<IOfficeAutocompleteService, OfficeAutocompleteService>();
        services.AddSingleton<IContragentAutocompleteService, ContragentAutocompleteService>();
        services.AddSingleton<IContragentCreateService, ContragentCreateService>();
        // Its only dependency is the gateway client, itself a singleton, so it can be registered
        // as a singleton too.
        services.AddSingleton<IOrderTariffQuoteService, OrderTariffQuoteService>();
        services.AddSingleton<IOrderCalculationService, OrderCalculationService>();
        services.AddSingleton<IOrderCreateService, OrderCreateService>();
        return services;
    }
}
