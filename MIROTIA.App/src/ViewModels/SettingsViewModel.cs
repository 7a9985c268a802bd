/*
 * Keeps an editable copy of the stored settings for a settings screen. The constructor fills the
 * bound fields from the settings service's current object. Saving copies them back, applies
 * startup, theme, language and monitor interval to the running app, and then persists them. Reset
 * restores the defaults through the service and reloads the fields. Each command ends with a
 * feedback message in the active language.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core.Enums;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// These injected services are only called here; the view model neither creates nor disposes
    /// them.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly IHardwareMonitorService _hardware;
    private readonly IHistoryService _history;
    private readonly ISystemToolsService _tools;

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property, such as StartWithWindows,
    /// that raises change notifications, so bindings see the values ReloadFromCurrent assigns.
    /// </summary>
    [ObservableProperty]
    private bool _startWithWindows;

    [ObservableProperty]
    private bool _minimizeToTray;

    [ObservableProperty]
    private bool _closeToTray;

    /// <summary>
    /// This index is cast directly to and from AppThemeMode, so the list it binds to must follow
    /// the enum's numeric order; the language index works the same way with AppLanguage.
    /// </summary>
    [ObservableProperty]
    private int _selectedThemeIndex;

    [ObservableProperty]
    private int _selectedLanguageIndex;

    [ObservableProperty]
    private int _monitorIntervalMs;

    [ObservableProperty]
    private bool _notificationsEnabled;

    [ObservableProperty]
    private bool _notifyScanCompleted;

    [ObservableProperty]
    private bool _notifyCleanCompleted;

    [ObservableProperty]
    private bool _notifyLowDiskSpace;

    [ObservableProperty]
    private string _updateManifestUrl = string.Empty;

    [ObservableProperty]
    private string _licenseServerUrl = string.Empty;

    [ObservableProperty]
    private string _saveFeedback = string.Empty;

    public SettingsViewModel(ISettingsService settings, IHardwareMonitorService hardware, IHistoryService history, ISystemToolsService tools)
    {
        _settings = settings;
        _hardware = hardware;
        _history = history;
        _tools = tools;
        ReloadFromCurrent();
    }

    public void ReloadFromCurrent()
    {
        var s = _settings.Current;
        StartWithWindows = s.StartWithWindows;
        MinimizeToTray = s.MinimizeToTray;
        CloseToTray = s.CloseToTray;
        SelectedThemeIndex = (int)s.Theme;
        SelectedLanguageIndex = (int)s.Language;
        MonitorIntervalMs = s.FloatingMonitorIntervalMs;
        NotificationsEnabled = s.NotificationsEnabled;
        NotifyScanCompleted = s.NotifyScanCompleted;
        NotifyCleanCompleted = s.NotifyCleanCompleted;
        NotifyLowDiskSpace = s.NotifyLowDiskSpace;
        UpdateManifestUrl = s.UpdateManifestUrl;
        LicenseServerUrl = s.LicenseServerUrl;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The settings object from Current is updated in place, then applied live and handed to
        // SaveAsync.
        var s = _settings.Current;
        s.StartWithWindows = StartWithWindows;
        s.MinimizeToTray = MinimizeToTray;
        s.CloseToTray = CloseToTray;
        s.Theme = (AppThemeMode)SelectedThemeIndex;
        s.Language = (AppLanguage)SelectedLanguageIndex;
        // The floating monitor keeps its stored value, as this screen offers no control for it.
        // The interval is kept within 500 to 5000 ms, so an entered 100 is stored as 500 and 9000
        // as 5000.
        s.FloatingMonitorIntervalMs = Math.Clamp(MonitorIntervalMs, 500, 5000);
        s.NotificationsEnabled = NotificationsEnabled;
        s.NotifyScanCompleted = NotifyScanCompleted;
        s.NotifyCleanCompleted = NotifyCleanCompleted;
        s.NotifyLowDiskSpace = NotifyLowDiskSpace;
        // A blank or whitespace-only URL field leaves the stored URL unchanged; any other value is
        // trimmed, so " x " is stored as "x".
        if (!string.IsNullOrWhiteSpace(UpdateManifestUrl)) s.UpdateManifestUrl = UpdateManifestUrl.Trim();
        if (!string.IsNullOrWhiteSpace(LicenseServerUrl)) s.LicenseServerUrl = LicenseServerUrl.Trim();
        // Live application happens before the save is awaited, so if SaveAsync throws, the changes
        // are already in effect but not stored, and no feedback is set.
        ApplyLive(s);
        await _settings.SaveAsync(s);
        // The language just saved picks the message, so switching to Arabic confirms in Arabic.
        SaveFeedback = s.Language == AppLanguage.Arabic ? "تم حفظ الإعدادات." : "Settings saved.";
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        await _settings.ResetToDefaultsAsync();
        // Reloading after the reset makes the bound fields show the restored defaults; startup,
        // theme, language and interval are then applied from those defaults, as on save.
        ReloadFromCurrent();
        ApplyLive(_settings.Current);
        SaveFeedback = _settings.Current.Language == AppLanguage.Arabic ? "تمت استعادة الإعدادات الافتراضية." : "Restored defaults.";
    }

    private void ApplyLive(MirotiaSettings s)
    {
        // ProcessPath can be null, and an empty path is passed on in that case.
        var exe = Environment.ProcessPath ?? string.Empty;
        _tools.SetStartWithWindows(s.StartWithWindows, exe);
        ThemeAndLocalizationManager.ApplyTheme(s.Theme);
        ThemeAndLocalizationManager.ApplyLanguage(s.Language);
        _hardware.UpdateInterval(s.FloatingMonitorIntervalMs);
    }

    [RelayCommand]
    private async Task ClearHistoryAsync()
    {
        // Only the history is cleared; settings and the bound fields stay as they are.
        await _history.ClearHistoryAsync();
        SaveFeedback = _settings.Current.Language == AppLanguage.Arabic ? "تم مسح سجل التنظيف." : "Cleaning history cleared.";
    }
}
