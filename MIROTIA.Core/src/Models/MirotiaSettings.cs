using MIROTIA.Core.Enums;

namespace MIROTIA.Core.Models;

public sealed class MirotiaSettings
{
    public AppLanguage Language { get; set; } = AppLanguage.English;
    /// <summary>
    /// Dark by default: the gauges draw their values in white.
    /// </summary>
    public AppThemeMode Theme { get; set; } = AppThemeMode.Dark;
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; }
    public bool CloseToTray { get; set; }
    public bool FloatingMonitorEnabled { get; set; }
    public int FloatingMonitorIntervalMs { get; set; } = 1000;
    public bool NotificationsEnabled { get; set; } = true;
    public bool NotifyScanCompleted { get; set; } = true;
    public bool NotifyCleanCompleted { get; set; } = true;
    public bool NotifyLowDiskSpace { get; set; } = true;
    /// <summary>
    /// The update site is not deployed yet; the PENDING_DEPLOY marker makes CheckForUpdateAsync
    /// report it as not configured.
    /// </summary>
    public string UpdateManifestUrl { get; set; } = "https://mirotia.example/PENDING_DEPLOY/version.json";
    public string LicenseServerUrl { get; set; } = MirotiaLicenseConstants.DefaultLicenseServerUrl;
    public DateTime? LastScanUtc { get; set; }
}
