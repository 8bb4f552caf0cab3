/*
 * Starts the terminal. It creates a per-user data folder under local application data, registers
 * the services and view models in a dependency-injection container, applies the saved theme, and
 * shows the main window bound to MainViewModel. The folder path is built once and captured by the
 * SettingsService and OfflineStore factories, so settings.json and offline.db sit side by side.
 * The order matters: the theme is set from settings before any window exists, StartAsync runs
 * after the window is shown, and the update check waits until StartAsync completes.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.App.Theming;
using Seldarix.Terminal.App.ViewModels;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Offline;

namespace Seldarix.Terminal.App;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Velopack's install/update hooks run first and may end the process.
        Velopack.VelopackApp.Build().Run();
        base.OnStartup(e);
        var dataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldarixTerminal");
        // CreateDirectory does nothing when the folder already exists, so this is harmless on
        // every later start.
        Directory.CreateDirectory(dataFolder);

        var services = new ServiceCollection();
        services.AddSingleton<TerminalContext>();
        services.AddSingleton<HttpClient>();
        services.AddSingleton<SeldarixApiClient>();
        services.AddSingleton<ISettingsService>(_ => new SettingsService(dataFolder));
        services.AddSingleton(_ => new OfflineStore(Path.Combine(dataFolder, "offline.db")));
        services.AddSingleton<CatalogSyncService>();
        services.AddSingleton<SaleSyncService>();
        services.AddSingleton<IRenderedReceiptPrinter, RenderedReceiptPrinter>();
        services.AddSingleton<IDeliveryReceiptPrinter, DeliveryReceiptPrinter>();
        services.AddSingleton<IPreprintedInvoicePrinter, PreprintedInvoicePrinter>();
        services.AddSingleton<IReceiptPrintService, ReceiptPrintService>();
        services.AddSingleton<IPaymentReceiptPrinter, PaymentReceiptPrinter>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IGoogleSignInService, GoogleSignInService>();
        // View models are transient, so each resolution builds a new instance rather than reusing
        // a previous screen's state.
        services.AddTransient<LoginViewModel>();
        services.AddTransient<RegisterViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<DeviceSettingsViewModel>();
        services.AddTransient<MainViewModel>();
        // Each Func is a singleton that closes over the provider, so every call resolves a fresh
        // transient view model on demand.
        services.AddSingleton<Func<LoginViewModel>>(sp => () => sp.GetRequiredService<LoginViewModel>());
        services.AddSingleton<Func<RegisterViewModel>>(sp => () => sp.GetRequiredService<RegisterViewModel>());
        services.AddSingleton<Func<DashboardViewModel>>(sp => () => sp.GetRequiredService<DashboardViewModel>());
        services.AddSingleton<Func<DeviceSettingsViewModel>>(sp => () => sp.GetRequiredService<DeviceSettingsViewModel>());
        var provider = services.BuildServiceProvider();

        var settings = provider.GetRequiredService<ISettingsService>();
        ThemeManager.Initialize(settings.Settings.Theme);
        AccentTheme.InitializePos();

        var main = provider.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = main };
        MainWindow = window;
        window.Show();
        await main.StartAsync();
        await provider.GetRequiredService<IUpdateService>().CheckAndStageAsync();
    }
}
