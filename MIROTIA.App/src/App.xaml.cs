using System.Windows;
using MIROTIA.App.ViewModels;
using MIROTIA.App.Views;
using MIROTIA.Infrastructure.Database;
using MIROTIA.Infrastructure.Repositories;
using MIROTIA.Services.Apps;
using MIROTIA.Services.Cleaning;
using MIROTIA.Services.Hardware;
using MIROTIA.Services.Licensing;
using MIROTIA.Services.Network;
using MIROTIA.Services.Optimization;
using MIROTIA.Services.Startup;
using MIROTIA.Services.Storage;
using MIROTIA.Services.SystemTools;
using MIROTIA.Services.Tweaks;
using MIROTIA.Services.Updates;

namespace MIROTIA.App;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Settings first, so the window opens in the saved theme and language.
        var settings = new JsonSettingsService();
        await settings.LoadAsync();
        ThemeAndLocalizationManager.ApplyTheme(settings.Current.Theme);
        ThemeAndLocalizationManager.ApplyLanguage(settings.Current.Language);

        var db = new SqliteDatabase();
        var history = new SqliteHistoryService(db);
        var notifications = new SqliteNotificationService(db, settings);
        var hardware = new HardwareMonitorService();
        var storage = new StorageService();
        var startup = new StartupService();
        var optimizer = new OptimizationService();
        var apps = new AppManagementService();
        var tools = new SystemToolsService();

        var main = new MainViewModel(
            hardware, settings, history, notifications, new WebsiteUpdateService(), new LicenseService(),
            new DashboardViewModel(storage, startup, optimizer, history, settings, hardware),
            new ScanAndCleanerViewModel(new CleaningService(history), settings, notifications),
            new TweaksViewModel(new TweaksService()),
            new OptimizerViewModel(optimizer, hardware),
            new StartupViewModel(startup),
            new DnsViewModel(new DnsService()),
            new AppInstallerViewModel(apps),
            new DebloatViewModel(apps),
            new MonitorViewModel(hardware, storage),
            new StorageViewModel(storage, tools),
            new RestoreBackupViewModel(tools),
            new ToolsViewModel(tools),
            new HistoryViewModel(history),
            new SettingsViewModel(settings, hardware, history, tools));

        new MainWindow(main, settings).Show();
        await main.InitializeAsync(skipSettingsLoad: true);
    }
}
