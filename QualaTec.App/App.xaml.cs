using System.Net.Http;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QualaTec.App.Services;
using QualaTec.App.ViewModels;
using QualaTec.App.Views;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Crm;
using QualaTec.Core.Options;
using QualaTec.Infrastructure.Db;
using QualaTec.Infrastructure.Db.Services;
using QualaTec.Infrastructure.Ek5;

namespace QualaTec.App;

/// <summary>
/// Запуск: хост (настройки из appsettings.json, сервисы Db и ЭК5, модели окна), заставка на время
/// подготовки базы и восстановления сессии, затем главное окно.
/// </summary>
public partial class App : Application
{
    private IHost? _host;

    /// <summary>
    /// async void is needed for this override, so every failure must be caught inside the try
    /// below. An exception that escaped would reach the dispatcher instead of the error dialog.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The splash is shown before the host is built, so slow settings or database work already
        // has a visible window.
        var splash = new SplashWindow();
        splash.Show();
        try
        {
            splash.SetStatus("Загрузка настроек…");
            _host = BuildHost(e.Args);
            var services = _host.Services;

            splash.SetStatus("Подготовка базы данных…");
            // The database is prepared before ShellViewModel is resolved and started.
            await services.GetRequiredService<DatabaseInitializer>().EnsureCreatedAsync();

            splash.SetStatus("Восстановление сессии…");
            var auth = services.GetRequiredService<IEk5AuthService>();
            // The profile is requested only when a saved session was restored. Otherwise the shell
            // starts with null.
            var profile = await auth.TryRestoreSessionAsync() ? await auth.GetCurrentUserProfileAsync() : null;
            AppLog.Info(profile is null ? "Startup: no saved session" : "Startup: session restored");

            var shell = services.GetRequiredService<ShellViewModel>();
            var main = new MainWindow { DataContext = shell };
            MainWindow = main;
            main.Show();
            // The main window is shown before the splash closes, so at least one window stays open
            // and the default last-window-closed shutdown does not fire.
            splash.Close();
            await shell.StartAsync(profile);
            // The update check runs after the shell has started. With notifyWhenUpToDate false, it
            // shows a dialog only when an update can be offered.
            await AppUpdatePrompt.CheckAndOfferAsync(services.GetRequiredService<IAppUpdateService>(), main, notifyWhenUpToDate: false);
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "App.OnStartup");
            MessageBox.Show(
                "Не удалось запустить QualaTec.\n\n" + ex.Message + "\n\nПодробности в логе:\n" + AppLog.LogFilePath,
                "QualaTec — ошибка запуска", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a failed start.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // _host is still null when BuildHost threw during startup.
        _host?.Dispose();
        base.OnExit(e);
    }

    private static IHost BuildHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Одиночные модели окна берут scoped-сервисы Db из корня: проверка областей выключена.
        builder.ConfigureContainer(new DefaultServiceProviderFactory(new ServiceProviderOptions()));
        // All host logging, including the library categories, goes only to the AppLog file.
        builder.Logging.ClearProviders().AddProvider(new AppLogLoggerProvider());

        var configuration = builder.Configuration;
        var services = builder.Services;
        services.Configure<DatabaseOptions>(configuration.GetSection(DatabaseOptions.SectionName));
        // PostConfigure runs after every Configure. An empty or missing connection string
        // therefore falls back to a per-user qualatec.db.
        services.PostConfigure<DatabaseOptions>(o =>
        {
            if (string.IsNullOrWhiteSpace(o.ConnectionString))
                o.ConnectionString = "Data Source=" + Path.Combine(UserConfigStore.ConfigDirectory, "qualatec.db");
        });
        services.Configure<DevModeOptions>(configuration.GetSection(DevModeOptions.SectionName));
        services.AddQualaTecDatabase().AddQualaTecEk5(configuration);

        services.AddSingleton<ITrainingModeContext, TrainingModeContext>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<ISessionRecoveryService, SessionRecoveryService>();
        services.AddSingleton(new CrmProductClient(new HttpClient(), AppVersion.Display, configuration["Crm:BaseUrl"]));
        services.AddSingleton<IAppUpdateService, AppUpdateService>();
        services.AddSingleton<SavedAccountsStore>();

        // Singletons here keep their state for the whole run. Transient view models are created
        // anew on each resolve.
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<SidebarViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<TwoFactorViewModel>();
        services.AddTransient<ScanViewModel>();
        services.AddTransient<WarehouseViewModel>();
        services.AddTransient<ReceivingViewModel>();
        services.AddTransient<OrderCardViewModel>();
        services.AddSingleton<IKioskModeService, KioskModeService>();
        services.AddSingleton<KioskViewModel>();
        services.AddTransient<CreateOrderViewModel>();
        return builder.Build();
    }
}
