/*
 * Runs the application shell: it holds the page view models, tracks the visible page, mirrors
 * theme and language settings, and drives the notification, update and license dialogs. Events
 * from the notification, hardware and settings services are passed to the UI dispatcher before
 * they touch bound properties. InitializeAsync must run after construction. It loads settings and
 * services, takes a first hardware sample, starts periodic sampling, and starts update and license
 * checks in the background. The license status set by ApplyLicenseStatus gates the page commands:
 * while the mandatory lock is set, they only open the license modal. Localized text is chosen when
 * it is assigned, so a language switch has to re-run the snapshot, category and license
 * formatting.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core;
using MIROTIA.Core.Enums;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IHardwareMonitorService _hardware;
    private readonly ISettingsService _settings;
    private readonly IHistoryService _history;
    private readonly INotificationService _notifications;
    private readonly IUpdateService _updater;
    private readonly ILicenseService _licensing;
    /// <summary>
    /// Set once the low-disk warning has been posted, so a repeated InitializeAsync on the same
    /// instance does not post it again.
    /// </summary>
    private bool _lowDiskNotified;
    /// <summary>
    /// Last result of an update check. StartUpdateDownloadAsync and OpenUpdateWebsite read the
    /// download URL, hash and website from it, and the download command does nothing while it is
    /// null.
    /// </summary>
    private UpdateCheckResult? _latestUpdateResult;
    /// <summary>
    /// Last status passed to ApplyLicenseStatus. A language change reuses it to rebuild the license
    /// texts, and falls back to the service's CurrentStatus before any check has finished.
    /// </summary>
    private LicenseStatus? _latestLicenseStatus;

    /// <summary>
    /// The CommunityToolkit source generator turns each [ObservableProperty] field into a public
    /// property (here CurrentPage) that raises change notifications. The code below sets those
    /// properties, never the fields.
    /// </summary>
    [ObservableProperty]
    private AppPage _currentPage = AppPage.Home;

    [ObservableProperty]
    private bool _isSidebarCompact;

    [ObservableProperty]
    private bool _isDarkTheme;

    [ObservableProperty]
    private bool _isArabic;

    [ObservableProperty]
    private bool _isNotificationDrawerOpen;

    [ObservableProperty]
    private int _unreadNotificationsCount;

    [ObservableProperty]
    private string _computerName = Environment.MachineName;

    /// <summary>
    /// English placeholder that OnSnapshot replaces with the localized administrator or standard
    /// text.
    /// </summary>
    [ObservableProperty]
    private string _statusBannerText = "Standard Mode";

    // Auto updater UI
    [ObservableProperty]
    private bool _isUpdateModalOpen;

    [ObservableProperty]
    private bool _isMandatoryUpdate;

    [ObservableProperty]
    private bool _isUpdatingNow;

    [ObservableProperty]
    private double _updateDownloadPercent;

    [ObservableProperty]
    private string _updateTitleText = string.Empty;

    [ObservableProperty]
    private string _updateVersionBadge = string.Empty;

    [ObservableProperty]
    private string _updateNotesText = string.Empty;

    [ObservableProperty]
    private string _updateStatusText = string.Empty;

    [ObservableProperty]
    private string _manualUpdateCheckFeedback = string.Empty;

    // Licensing UI
    [ObservableProperty]
    private string _licenseBadgeText = "Trial • 30d";

    [ObservableProperty]
    private bool _isProLicensed;

    [ObservableProperty]
    private bool _isTrialActive = true;

    [ObservableProperty]
    private bool _isLicenseModalOpen;

    /// <summary>
    /// Set from the status's IsFeatureAccessAllowed. While it is true, NavigateAsync and
    /// StartQuickScanFromHomeAsync only open the license modal, and CloseLicenseModal refuses to
    /// close it.
    /// </summary>
    [ObservableProperty]
    private bool _isMandatoryLicenseLock;

    [ObservableProperty]
    private string _hardwareIdText = string.Empty;

    [ObservableProperty]
    private string _serialInput = string.Empty;

    [ObservableProperty]
    private string _licenseFeedbackText = string.Empty;

    /// <summary>
    /// Busy flag shared by ActivateSerialAsync and RefreshLicenseAsync, so only one license request
    /// started from these commands runs at a time.
    /// </summary>
    [ObservableProperty]
    private bool _isActivatingLicense;

    [ObservableProperty]
    private string _licenseStatusTitle = "30-Day Free Trial";

    [ObservableProperty]
    private string _licenseStatusSubtitle = string.Empty;

    /// <summary>
    /// Placeholder trial values shown until the first ApplyLicenseStatus call replaces them; a 100
    /// percent progress bar matches 30 of 30 days.
    /// </summary>
    [ObservableProperty]
    private int _trialDaysRemaining = 30;

    [ObservableProperty]
    private double _trialProgressPercent = 100;

    /// <summary>
    /// Page view models are injected and exposed for binding. This class pushes hardware snapshots
    /// into Dashboard and SystemMonitor, and triggers each page's loading from LoadPageDataAsync.
    /// </summary>
    public DashboardViewModel Dashboard { get; }
    public ScanAndCleanerViewModel ScanAndCleaner { get; }
    public TweaksViewModel Tweaks { get; }
    public OptimizerViewModel Optimizer { get; }
    public StartupViewModel Startup { get; }
    public DnsViewModel Dns { get; }
    public AppInstallerViewModel AppInstaller { get; }
    public DebloatViewModel Debloat { get; }
    public MonitorViewModel SystemMonitor { get; }
    public StorageViewModel Storage { get; }
    public RestoreBackupViewModel RestoreBackup { get; }
    public ToolsViewModel SystemTools { get; }
    public HistoryViewModel History { get; }
    public SettingsViewModel Settings { get; }

    /// <summary>
    /// UI-side copy of the notification service's list, rebuilt wholesale by SyncNotifications on
    /// the dispatcher thread.
    /// </summary>
    public ObservableCollection<AppNotificationItem> Notifications { get; } = [];

    public MainViewModel(
        IHardwareMonitorService hardware,
        ISettingsService settings,
        IHistoryService history,
        INotificationService notifications,
        IUpdateService updater,
        ILicenseService licensing,
        DashboardViewModel dashboard,
        ScanAndCleanerViewModel scanAndCleaner,
        TweaksViewModel tweaks,
        OptimizerViewModel optimizer,
        StartupViewModel startup,
        DnsViewModel dns,
        AppInstallerViewModel appInstaller,
        DebloatViewModel debloat,
        MonitorViewModel systemMonitor,
        StorageViewModel storage,
        RestoreBackupViewModel restoreBackup,
        ToolsViewModel systemTools,
        HistoryViewModel historyVm,
        SettingsViewModel settingsVm)
    {
        _hardware = hardware;
        _settings = settings;
        _history = history;
        _notifications = notifications;
        _updater = updater;
        _licensing = licensing;
        // Filled before any license check so the hardware ID is visible at once;
        // ApplyLicenseStatus may later replace it with the ID the status carries.
        HardwareIdText = _licensing.GetHardwareId();

        Dashboard = dashboard;
        ScanAndCleaner = scanAndCleaner;
        Tweaks = tweaks;
        Optimizer = optimizer;
        Startup = startup;
        Dns = dns;
        AppInstaller = appInstaller;
        Debloat = debloat;
        SystemMonitor = systemMonitor;
        Storage = storage;
        RestoreBackup = restoreBackup;
        SystemTools = systemTools;
        History = historyVm;
        Settings = settingsVm;

        // Service events may be raised off the UI thread. Dispatcher.Invoke runs each handler
        // synchronously on the UI thread, where the bound properties and the ObservableCollection
        // must change. When Application.Current is null, the event is dropped.
        _notifications.NotificationsChanged += (_, _) =>
            Application.Current?.Dispatcher.Invoke(SyncNotifications);

        _hardware.SnapshotUpdated += (_, snap) =>
            Application.Current?.Dispatcher.Invoke(() => OnSnapshot(snap));

        _settings.SettingsChanged += (_, cfg) => Application.Current?.Dispatcher.Invoke(() =>
        {
            // Computed before IsArabic is overwritten, or the comparison would always be false.
            // For example, with IsArabic true and a config saying English, this is true and the
            // re-localization below runs.
            var languageChanged = IsArabic != (cfg.Language == AppLanguage.Arabic);
            IsDarkTheme = cfg.Theme == AppThemeMode.Dark;
            IsArabic = cfg.Language == AppLanguage.Arabic;

            if (languageChanged)
            {
                // Repeats every step that bakes the language into text: banner, scan categories,
                // dashboard and license texts. The dashboard refresh is not awaited because the
                // handler is synchronous.
                OnSnapshot(_hardware.CurrentSnapshot);
                ScanAndCleaner.RefreshLocalizedCategories();
                _ = Dashboard.RefreshAsync();
                ApplyLicenseStatus(_latestLicenseStatus ?? _licensing.CurrentStatus);
            }
        });
    }

    /// <summary>
    /// When skipSettingsLoad is true, the caller has already loaded settings and applied theme and
    /// language, so this method only reads the flags from the current config.
    /// </summary>
    public async Task InitializeAsync(bool skipSettingsLoad = false)
    {
        if (!skipSettingsLoad)
        {
            await _settings.LoadAsync();
        }

        // History and notifications are initialized here because History.RefreshAsync and
        // SyncNotifications read them further down.
        await _history.InitializeAsync();
        await _notifications.InitializeAsync();

        var cfg = _settings.Current;
        IsDarkTheme = cfg.Theme == AppThemeMode.Dark;
        IsArabic = cfg.Language == AppLanguage.Arabic;

        if (!skipSettingsLoad)
        {
            ThemeAndLocalizationManager.ApplyTheme(cfg.Theme);
            ThemeAndLocalizationManager.ApplyLanguage(cfg.Language);
        }

        // The first sample is awaited so the banner and dashboard have data before periodic
        // sampling starts at the configured interval.
        var initial = await _hardware.SampleNowAsync();
        OnSnapshot(initial);
        _hardware.Start(cfg.FloatingMonitorIntervalMs);

        await Dashboard.RefreshAsync();
        await History.RefreshAsync();
        SyncNotifications();

        // Kick off background update and license checks
        _ = CheckForUpdatesCoreAsync(false);
        // Neither check is awaited, so the low-disk check below does not wait for the update or
        // license server.
        _ = VerifyLicenseCoreAsync();

        // Runs only against the initial sample, not later snapshots. A drive 92.3 percent used
        // passes the threshold of 90, and the "0.#" format prints it as 92.3, while 90.0 prints as
        // 90.
        if (!_lowDiskNotified && cfg.NotifyLowDiskSpace && initial.PrimaryDriveUsagePercent >= 90)
        {
            _lowDiskNotified = true;
            await _notifications.AddAsync(
                IsArabic ? "مساحة القرص منخفضة" : "Low Disk Space Detected",
                IsArabic
                    ? $"القرص {initial.PrimaryDriveLetter} ممتلئ بنسبة {initial.PrimaryDriveUsagePercent:0.#}% ({FormatUtility.FormatBytes(initial.PrimaryDriveFreeBytes)} متاحة)."
                    : $"Drive {initial.PrimaryDriveLetter} is {initial.PrimaryDriveUsagePercent:0.#}% full ({FormatUtility.FormatBytes(initial.PrimaryDriveFreeBytes)} free).",
                NotificationSeverity.Warning);
        }
    }

    /// <summary>
    /// Called from the snapshot event, from InitializeAsync and on language changes. It rewrites
    /// the shell texts and forwards the snapshot to Dashboard and SystemMonitor, the only page view
    /// models fed snapshots here.
    /// </summary>
    private void OnSnapshot(HardwareSnapshot snap)
    {
        ComputerName = snap.ComputerName;
        StatusBannerText = IsArabic ? (snap.IsElevated ? "وضع المسؤول" : "الوضع القياسي") : (snap.IsElevated ? "Administrator Mode" : "Standard Mode");
        Dashboard.ApplySnapshot(snap);
        SystemMonitor.ApplySnapshot(snap);
    }

    /// <summary>
    /// Clears and re-adds the whole list instead of merging changes, so the view always matches the
    /// service's order and contents, and the unread count is read in the same pass.
    /// </summary>
    private void SyncNotifications()
    {
        Notifications.Clear();
        foreach (var n in _notifications.Notifications)
        {
            Notifications.Add(n);
        }

        UnreadNotificationsCount = _notifications.UnreadCount;
    }

    /// <summary>
    /// The generator exposes this as NavigateCommand, taking an AppPage command parameter.
    /// </summary>
    [RelayCommand]
    public Task NavigateAsync(AppPage page)
    {
        // Enforce Mandatory License Lock: Block navigation and reveal activation modal
        if (IsMandatoryLicenseLock)
        {
            IsLicenseModalOpen = true;
            return Task.CompletedTask;
        }

        if (CurrentPage != page)
        {
            CurrentPage = page;
        }

        // The drawer closes on every navigation, even to the current page. Page data loads without
        // being awaited so the command returns at once; LoadPageDataAsync catches its own
        // exceptions.
        IsNotificationDrawerOpen = false;
        _ = LoadPageDataAsync(page);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throttle timestamps for page reloads. DateTime.MinValue makes the first visit to each page
    /// always exceed its window.
    /// </summary>
    private DateTime _lastDashboardRefresh = DateTime.MinValue;
    private DateTime _lastOptimizerRefresh = DateTime.MinValue;
    private DateTime _lastStartupRefresh = DateTime.MinValue;
    private DateTime _lastToolsRefresh = DateTime.MinValue;

    /// <summary>
    /// Each case loads only when its guard holds: the page has no data and is not busy, or its
    /// throttle window has passed. A case whose when-guard fails falls through to default and does
    /// nothing.
    /// </summary>
    private async Task LoadPageDataAsync(AppPage page)
    {
        try
        {
            switch (page)
            {
                // The dashboard refreshes at most once per 45 seconds. The timestamp is set before
                // the await, so a second visit during a slow refresh does not start another.
                case AppPage.Home when (DateTime.UtcNow - _lastDashboardRefresh).TotalSeconds > 45:
                    _lastDashboardRefresh = DateTime.UtcNow;
                    await Dashboard.RefreshAsync();
                    break;

                case AppPage.QuickClean:
                    ScanAndCleaner.IsDeepScanMode = false;
                    break;

                case AppPage.DeepClean:
                    ScanAndCleaner.IsDeepScanMode = true;
                    break;

                // The scan runs only when there are no results and no scan is in progress; the
                // call is the same one StartQuickScanFromHomeAsync makes.
                case AppPage.ScanResults when ScanAndCleaner.Categories.Count == 0 && !ScanAndCleaner.IsScanning:
                    await ScanAndCleaner.RunScanAsync(false);
                    break;

                case AppPage.Tweaks when Tweaks.FilteredTweaks.Count == 0 && !Tweaks.IsLoading:
                    await Tweaks.RefreshAsync();
                    break;

                // Refreshes when the process list is empty or the last refresh is over 15 seconds
                // old. Visits at 0 s and 10 s reload only once, unless the list is still empty at
                // the second visit.
                case AppPage.Optimizer when Optimizer.TopProcesses.Count == 0 || (DateTime.UtcNow - _lastOptimizerRefresh).TotalSeconds > 15:
                    _lastOptimizerRefresh = DateTime.UtcNow;
                    await Optimizer.RefreshAsync();
                    break;

                case AppPage.StartupManager when Startup.Items.Count == 0 || (DateTime.UtcNow - _lastStartupRefresh).TotalSeconds > 20:
                    _lastStartupRefresh = DateTime.UtcNow;
                    await Startup.RefreshAsync();
                    break;

                case AppPage.NetworkDns when Dns.ActiveAdapters.Count == 0 && !Dns.IsBusy:
                    await Dns.RefreshAsync();
                    break;

                // App installer and debloat pages are called on every visit, with no guard or
                // throttle here.
                case AppPage.AppInstaller:
                    await AppInstaller.InitializeAsync();
                    break;

                case AppPage.Debloat:
                    await Debloat.EnsureLoadedAsync();
                    break;

                case AppPage.SystemMonitor when SystemMonitor.Drives.Count == 0:
                    await SystemMonitor.RefreshDrivesAsync();
                    break;

                case AppPage.StorageTools when Storage.Drives.Count == 0:
                    await Storage.RefreshDrivesAsync();
                    break;

                case AppPage.RestoreBackup when RestoreBackup.RestorePoints.Count == 0 && !RestoreBackup.IsBusy:
                    await RestoreBackup.RefreshAsync();
                    break;

                case AppPage.SystemTools when (DateTime.UtcNow - _lastToolsRefresh).TotalSeconds > 30:
                    _lastToolsRefresh = DateTime.UtcNow;
                    await SystemTools.RefreshInfoAsync();
                    break;

                // History and settings pages reload on every visit, so they show data written
                // elsewhere since the last visit.
                case AppPage.History:
                    await History.RefreshAsync();
                    break;

                case AppPage.Settings:
                    Settings.ReloadFromCurrent();
                    break;

                default:
                    break;
            }
        }
        catch
        {
            // Resilience: should not crash page navigation
        }
    }

    [RelayCommand]
    private async Task StartQuickScanFromHomeAsync()
    {
        // Sets the page directly rather than navigating, so the page-load logic is skipped; the
        // license lock is enforced as in NavigateAsync.
        if (IsMandatoryLicenseLock)
        {
            IsLicenseModalOpen = true;
            return;
        }

        // The quick-clean page is set before the scan starts so its progress is visible, and deep
        // mode is forced off first.
        CurrentPage = AppPage.QuickClean;
        ScanAndCleaner.IsDeepScanMode = false;
        await ScanAndCleaner.RunScanAsync(false);
    }

    [RelayCommand]
    private void ToggleSidebar() => IsSidebarCompact = !IsSidebarCompact;

    /// <summary>
    /// Flips the flag, changes the shared settings object in place, applies the theme at once, then
    /// saves the same object.
    /// </summary>
    [RelayCommand]
    private async Task ToggleThemeAsync()
    {
        IsDarkTheme = !IsDarkTheme;
        var cfg = _settings.Current;
        cfg.Theme = IsDarkTheme ? AppThemeMode.Dark : AppThemeMode.Light;
        ThemeAndLocalizationManager.ApplyTheme(cfg.Theme);
        await _settings.SaveAsync(cfg);
    }

    [RelayCommand]
    private async Task ToggleLanguageAsync()
    {
        // IsArabic is flipped before SaveAsync. If saving raises SettingsChanged, that handler
        // finds no language change, so the re-localization steps below run only once.
        IsArabic = !IsArabic;
        var cfg = _settings.Current;
        cfg.Language = IsArabic ? AppLanguage.Arabic : AppLanguage.English;
        ThemeAndLocalizationManager.ApplyLanguage(cfg.Language);
        await _settings.SaveAsync(cfg);
        OnSnapshot(_hardware.CurrentSnapshot);
        ScanAndCleaner.RefreshLocalizedCategories();
        ApplyLicenseStatus(_latestLicenseStatus ?? _licensing.CurrentStatus);
        await Dashboard.RefreshAsync();
    }

    [RelayCommand]
    private void ToggleNotifications() => IsNotificationDrawerOpen = !IsNotificationDrawerOpen;

    [RelayCommand]
    private async Task MarkNotificationsReadAsync() => await _notifications.MarkAllReadAsync();

    [RelayCommand]
    private async Task ClearNotificationsAsync() => await _notifications.ClearAsync();

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        await CheckForUpdatesCoreAsync(isManual: true);
    }

    /// <summary>
    /// A background check (isManual false) acts only when an update exists; no-update and failed
    /// checks stay silent. A manual check always leaves text in ManualUpdateCheckFeedback, except
    /// when the modal opens, which clears it.
    /// </summary>
    public async Task CheckForUpdatesCoreAsync(bool isManual = true)
    {
        if (isManual)
        {
            ManualUpdateCheckFeedback = IsArabic ? "جاري التحقق من التحديثات..." : "Checking for updates...";
        }

        var result = await _updater.CheckForUpdateAsync(_settings.Current.UpdateManifestUrl);
        _latestUpdateResult = result;

        if (result.IsUpdateAvailable)
        {
            IsMandatoryUpdate = result.IsMandatory;
            UpdateTitleText = result.IsMandatory
                ? (IsArabic ? "تحديث إجباري مطلوب" : "Mandatory Update Required")
                : (IsArabic ? "يتوفر تحديث جديد" : "New Update Available");
            // For example, a result with current version 1.2.0 and latest 1.3.0 shows "v1.2.0  →
            // v1.3.0".
            UpdateVersionBadge = $"v{result.CurrentVersion}  →  v{result.LatestVersion}";
            // Arabic notes are used only when the UI is Arabic and they are non-blank. Otherwise
            // the English notes are used, or a generic English line, so an Arabic UI can show
            // English notes.
            UpdateNotesText = IsArabic && !string.IsNullOrWhiteSpace(result.ReleaseNotesAr)
                ? result.ReleaseNotesAr
                : (string.IsNullOrWhiteSpace(result.ReleaseNotesEn) ? ("Performance improvements and fixes.") : result.ReleaseNotesEn);
            UpdateStatusText = result.IsMandatory
                ? (IsArabic ? "يجب تحميل التحديث وتثبيته للمتابعة." : "Please download and install this update to continue using MIROTIA.")
                : (IsArabic ? "يتوفر إصدار أحدث على الموقع الرسمي." : "A newer version is ready on the official MIROTIA website.");

            UpdateDownloadPercent = 0;
            ManualUpdateCheckFeedback = string.Empty;
            IsUpdateModalOpen = true;
        }
        else if (isManual)
        {
            // A failed manual check shows the service's ErrorMessage as it is, with no
            // localization here.
            ManualUpdateCheckFeedback = result.CheckFailed
                ? result.ErrorMessage
                : (IsArabic ? $"أنت تستخدم أحدث إصدار (v{result.CurrentVersion})." : $"You are on the latest version (v{result.CurrentVersion}).");
        }
    }

    [RelayCommand]
    private async Task StartUpdateDownloadAsync()
    {
        // Guards against a second click during a download, and does nothing before any check has
        // produced a result.
        if (IsUpdatingNow || _latestUpdateResult == null)
        {
            return;
        }

        // With no direct download URL, the button opens the update website instead.
        if (string.IsNullOrWhiteSpace(_latestUpdateResult.DownloadUrl))
        {
            OpenUpdateWebsite();
            return;
        }

        IsUpdatingNow = true;
        UpdateDownloadPercent = 0;

        // Progress<T> created on the UI thread posts its callback back to that thread, so bound
        // properties can be set there. Percent is printed with no decimals, so 24.6 shows as 25%.
        var progress = new Progress<UpdateDownloadProgress>(p =>
        {
            UpdateDownloadPercent = p.Percent;
            UpdateStatusText = p.TotalBytes.HasValue
                ? $"{FormatUtility.FormatBytes(p.BytesReceived)} / {FormatUtility.FormatBytes(p.TotalBytes.Value)} ({p.Percent:0}%)"
                : $"{FormatUtility.FormatBytes(p.BytesReceived)}...";
        });

        try
        {
            var (success, localPath, error) = await _updater.DownloadUpdateAsync(
                _latestUpdateResult.DownloadUrl,
                _latestUpdateResult.Sha256,
                progress);

            // On failure the modal stays open with the error, and the finally block clears
            // IsUpdatingNow so the user can retry.
            if (!success)
            {
                UpdateStatusText = IsArabic ? $"فشل التحميل: {error}" : $"Download failed: {error}";
                return;
            }

            UpdateStatusText = IsArabic ? "جاري تشغيل التحديث وإعادة الفتح..." : "Launching installer and restarting MIROTIA...";
            // localPath is expected to be set whenever success is true. The app shuts down only if
            // the installer launched, after a 300 ms delay.
            var launched = _updater.LaunchInstallerAndPrepareRestart(localPath!);
            if (launched)
            {
                await Task.Delay(300);
                Application.Current?.Shutdown();
            }
            else
            {
                UpdateStatusText = IsArabic ? "تعذر تشغيل المثبت تلقائيًا." : "Unable to launch the downloaded installer automatically.";
            }
        }
        finally
        {
            IsUpdatingNow = false;
        }
    }

    [RelayCommand]
    private void OpenUpdateWebsite()
    {
        // With no website in the result, a manifest URL ending in the manifest file name is cut
        // back to its folder. For example, a URL ending in /app/version.json becomes the one
        // ending in /app/. Any other manifest URL gets a fixed fallback address.
        var url = _latestUpdateResult?.WebsiteUrl ?? "";
        if (string.IsNullOrWhiteSpace(url))
        {
            var manifest = _settings.Current.UpdateManifestUrl;
            url = manifest.EndsWith("version.json", StringComparison.OrdinalIgnoreCase)
                ? manifest[..^"version.json".Length]
                : "https://github.com";
        }

        // Only absolute https URLs are opened, through the shell's default handler; anything else
        // is ignored without feedback.
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsedUri) && parsedUri.Scheme == Uri.UriSchemeHttps)
        {
            Process.Start(new ProcessStartInfo(parsedUri.ToString()) { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private void DismissOptionalUpdate()
    {
        // Only an optional update can be dismissed, and not while its download is running.
        if (!IsMandatoryUpdate && !IsUpdatingNow)
        {
            IsUpdateModalOpen = false;
        }
    }

    /// <summary>
    /// Dispatcher.Invoke makes ApplyLicenseStatus run on the UI thread, whichever thread the await
    /// resumes on.
    /// </summary>
    public async Task VerifyLicenseCoreAsync()
    {
        var status = await _licensing.InitializeAndVerifyAsync(_settings.Current.LicenseServerUrl);
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ApplyLicenseStatus(status);
        });
    }

    /// <summary>
    /// Maps a license status onto every license property and stores it for later re-localization.
    /// Pro and trial modes set their own texts. ClockTampered and any other mode force the modal
    /// open. The navigation lock follows IsFeatureAccessAllowed, not the mode.
    /// </summary>
    private void ApplyLicenseStatus(LicenseStatus status)
    {
        _latestLicenseStatus = status;
        HardwareIdText = string.IsNullOrWhiteSpace(status.HardwareId) ? _licensing.GetHardwareId() : status.HardwareId;
        IsProLicensed = status.Mode == LicenseMode.LicensedPro;
        IsTrialActive = status.Mode == LicenseMode.TrialActive;
        IsMandatoryLicenseLock = !status.IsFeatureAccessAllowed;
        // The counter is clamped at zero, while the badge and subtitle texts below print
        // DaysRemaining unclamped.
        TrialDaysRemaining = Math.Max(0, status.DaysRemaining);

        if (status.Mode == LicenseMode.LicensedPro)
        {
            TrialProgressPercent = 100;
            LicenseBadgeText = status.IsLifetime
                ? (IsArabic ? "مفعّل • مدى الحياة" : "PRO • Lifetime")
                : (IsArabic ? $"مفعّل • {status.DaysRemaining} يوم" : $"PRO • {status.DaysRemaining}d");
            LicenseStatusTitle = IsArabic ? "النسخة المفعّلة (MIROTIA PRO)" : "Activated License (MIROTIA PRO)";
            LicenseStatusSubtitle = status.IsLifetime
                ? (IsArabic ? "البرنامج مفعّل مدى الحياة ومربوط بمعرّف جهازك." : "Lifetime PRO license bound securely to your Hardware ID.")
                : (IsArabic ? $"الترخيص ساري لمدة {status.DaysRemaining} يوم متبقية ({status.MaskedSerial})." : $"Active subscription: {status.DaysRemaining} days remaining ({status.MaskedSerial}).");
        }
        else if (status.Mode == LicenseMode.TrialActive)
        {
            // Progress is measured against a 30-day trial and clamped to 0 to 100: 12 days gives
            // 40 percent, 45 days gives 100.
            TrialProgressPercent = Math.Clamp(status.DaysRemaining / 30.0 * 100.0, 0, 100);
            LicenseBadgeText = IsArabic ? $"تجريبي • {status.DaysRemaining} يوم" : $"Trial • {status.DaysRemaining}d";
            LicenseStatusTitle = IsArabic ? "الفترة التجريبية المجانية (30 يوم)" : "30-Day Free Trial Active";
            LicenseStatusSubtitle = IsArabic
                ? $"متبقي {status.DaysRemaining} يوم من التجربة المجانية. يمكنك إدخال السيريال في أي وقت."
                : $"{status.DaysRemaining} days remaining in your free trial. Enter a serial key anytime to activate.";
        }
        else if (status.Mode == LicenseMode.ClockTampered)
        {
            TrialProgressPercent = 0;
            LicenseBadgeText = IsArabic ? "تنبيه وقت النظام" : "Clock Alert";
            LicenseStatusTitle = IsArabic ? "تم رصد تعديل في ساعة النظام" : "System Clock Tampering Detected";
            LicenseStatusSubtitle = IsArabic
                ? "تم إرجاع ساعة الجهاز للخلف. صحح التاريخ والوقت ثم اضغط تحديث الحالة أو فعّل بسيريال."
                : "Your system clock appears to have moved backward. Restore accurate system time or activate with a license key.";

            IsLicenseModalOpen = true;
        }
        else
        {
            TrialProgressPercent = 0;
            LicenseBadgeText = IsArabic ? "يتطلب تفعيل" : "Activation Required";
            LicenseStatusTitle = IsArabic ? "انتهت الفترة التجريبية / الترخيص" : "Trial / License Expired";
            LicenseStatusSubtitle = IsArabic
                ? "انتهت فترة الـ 30 يوماً المجانية. أدخل السيريال الخاص بك لاستكمال استخدام MIROTIA."
                : "Your 30-day free trial or subscription has ended. Enter a serial key to unlock MIROTIA.";

            IsLicenseModalOpen = true;
        }
    }

    [RelayCommand]
    private void OpenLicenseModal()
    {
        // Clears feedback left by an earlier activation or copy before the modal opens.
        LicenseFeedbackText = string.Empty;
        IsLicenseModalOpen = true;
    }

    [RelayCommand]
    private void CloseLicenseModal()
    {
        // Under the mandatory lock the modal cannot be closed, so the only way out is a status
        // that allows access.
        if (!IsMandatoryLicenseLock)
        {
            IsLicenseModalOpen = false;
        }
    }

    [RelayCommand]
    private void CopyHardwareId()
    {
        // Clipboard access can throw when another process holds the clipboard. Any exception is
        // swallowed and the feedback text is left unchanged.
        try
        {
            var hwid = string.IsNullOrWhiteSpace(HardwareIdText) ? _licensing.GetHardwareId() : HardwareIdText;
            Clipboard.SetText(hwid);
            LicenseFeedbackText = IsArabic ? "تم نسخ معرّف الجهاز (HWID)." : "Hardware ID copied to clipboard.";
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task ActivateSerialAsync()
    {
        if (IsActivatingLicense)
        {
            return;
        }

        IsActivatingLicense = true;
        LicenseFeedbackText = IsArabic ? "جاري التحقق من التفعيل..." : "Verifying license key...";

        try
        {
            // The returned status is applied even when activation fails, so the badge and lock
            // follow the server's answer. The serial is cleared only on success, so a mistyped key
            // stays in the box to correct.
            var result = await _licensing.ActivateAsync(SerialInput, _settings.Current.LicenseServerUrl);
            ApplyLicenseStatus(result.Status);
            LicenseFeedbackText = result.Message;

            if (result.Success)
            {
                SerialInput = string.Empty;
            }
        }
        finally
        {
            IsActivatingLicense = false;
        }
    }

    [RelayCommand]
    private async Task RefreshLicenseAsync()
    {
        if (IsActivatingLicense)
        {
            return;
        }

        IsActivatingLicense = true;
        LicenseFeedbackText = IsArabic ? "جاري فحص حالة الترخيص..." : "Refreshing license status...";

        try
        {
            // Shares the busy flag with activation, so a refresh and an activation cannot overlap
            // through these commands.
            var status = await _licensing.RefreshStatusAsync(_settings.Current.LicenseServerUrl);
            ApplyLicenseStatus(status);
            LicenseFeedbackText = status.Message;
        }
        finally
        {
            IsActivatingLicense = false;
        }
    }

    /// <summary>
    /// Formats a download progress report the same way as the progress callback in
    /// StartUpdateDownloadAsync.
    /// </summary>
    private void OnUpdateProgress(UpdateDownloadProgress p)
    {
        UpdateDownloadPercent = p.Percent;
        UpdateStatusText = p.TotalBytes.HasValue
            ? $"{FormatUtility.FormatBytes(p.BytesReceived)} / {FormatUtility.FormatBytes(p.TotalBytes.Value)} ({p.Percent:0}%)"
            : $"{FormatUtility.FormatBytes(p.BytesReceived)}...";
    }
}
