namespace MIROTIA.Core.Enums;

public enum NotificationSeverity
{
    Info,
    Success,
    Warning
}

public enum SafetyLevel
{
    Safe,
    Cautious
}

public enum AppPage
{
    Home,
    QuickClean,
    DeepClean,
    ScanResults,
    Tweaks,
    Optimizer,
    StartupManager,
    NetworkDns,
    AppInstaller,
    Debloat,
    SystemMonitor,
    StorageTools,
    RestoreBackup,
    SystemTools,
    History,
    Settings
}

/// <summary>
/// SettingsViewModel casts list indexes to this enum, so the order is the order of the picker.
/// </summary>
public enum AppLanguage
{
    English,
    Arabic
}

/// <summary>
/// SettingsViewModel casts list indexes to this enum, so the order is the order of the picker.
/// </summary>
public enum AppThemeMode
{
    Light,
    Dark
}
