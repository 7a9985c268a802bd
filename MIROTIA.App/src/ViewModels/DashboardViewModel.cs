/*
 * Turns hardware snapshots and service data into display-ready values for a bound dashboard view.
 * ApplySnapshot copies gauge percentages, builds English or Arabic text depending on the current
 * language setting, and appends one point to each rolling chart series. RefreshAsync rebuilds the
 * last-scan line, the recent cleaning activities and the recommendation list from the storage,
 * startup, history and optimization services. The two entry points share only the settings service
 * and the bound properties and collections, and callers decide when each one runs.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MIROTIA.Core;
using MIROTIA.Core.Enums;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Set once in the constructor and never reassigned.
    /// </summary>
    private readonly IStorageService _storage;
    private readonly IStartupService _startup;
    private readonly IOptimizationService _optimizer;
    private readonly IHistoryService _history;
    private readonly ISettingsService _settings;
    private readonly IHardwareMonitorService _hardware;

    [ObservableProperty]
    private double _cpuPercent;

    [ObservableProperty]
    private double _ramPercent;

    [ObservableProperty]
    private double _gpuPercent;

    [ObservableProperty]
    private double _storagePercent;

    [ObservableProperty]
    private string _cpuText = "0%";

    [ObservableProperty]
    private string _cpuSubText = "N/A";

    [ObservableProperty]
    private string _ramText = "0%";

    [ObservableProperty]
    private string _ramSubText = "0 / 0 GB";

    [ObservableProperty]
    private string _gpuText = "N/A";

    [ObservableProperty]
    private string _gpuSubText = "N/A";

    [ObservableProperty]
    private string _storageText = "0 GB";

    [ObservableProperty]
    private string _storageSubText = "Free";

    [ObservableProperty]
    private string _uptimeText = "0m";

    [ObservableProperty]
    private string _lastScanText = "Never scanned";

    [ObservableProperty]
    private string _statusHeadline = "System metrics are healthy";

    /// <summary>
    /// Each chart series keeps at most the 32 latest values, oldest first, trimmed by
    /// PushChartPoint.
    /// </summary>
    public ObservableCollection<double> CpuHistory { get; } = new();
    public ObservableCollection<double> RamHistory { get; } = new();
    public ObservableCollection<double> GpuHistory { get; } = new();
    /// <summary>
    /// Cleared and refilled on each RefreshAsync call, never merged with earlier records.
    /// </summary>
    public ObservableCollection<CleaningHistoryRecord> RecentActivities { get; } = new();
    
    // Dynamically loaded recommendations
    public ObservableCollection<RecommendationItem> Recommendations { get; } = new();

    public DashboardViewModel(
        IStorageService storage,
        IStartupService startup,
        IOptimizationService optimizer,
        IHistoryService history,
        ISettingsService settings,
        IHardwareMonitorService hardware)
    {
        _storage = storage;
        _startup = startup;
        _optimizer = optimizer;
        _history = history;
        _settings = settings;
        _hardware = hardware;
    }

    public void ApplySnapshot(HardwareSnapshot snap)
    {
        // The language is read on every call, so a language change takes effect with the next
        // snapshot.
        bool isAr = _settings.Current.Language == AppLanguage.Arabic;

        CpuPercent = snap.CpuUsagePercent;
        CpuText = $"{snap.CpuUsagePercent:0}%";
        // When there is no temperature reading, only the CPU name is shown.
        CpuSubText = snap.CpuTemperatureCelsius.HasValue
            ? $"{snap.CpuTemperatureCelsius:0}°C · {snap.CpuName}"
            : snap.CpuName;

        RamPercent = snap.RamUsagePercent;
        RamText = $"{snap.RamUsagePercent:0}%";
        // Bytes are divided by 1024³ and shown with one decimal, so 8589934592 used of 17179869184
        // displays as "8.0 / 16.0 GB".
        RamSubText = $"{snap.UsedRamBytes / (1024.0 * 1024 * 1024):0.0} / {snap.TotalRamBytes / (1024.0 * 1024 * 1024):0.0} GB";

        // Without a GPU reading, the gauge and text are reset to 0 and "N/A" rather than left at
        // the previous values.
        if (snap.GpuUsagePercent.HasValue)
        {
            GpuPercent = snap.GpuUsagePercent.Value;
            GpuText = $"{snap.GpuUsagePercent.Value:0}%";
        }
        else
        {
            GpuPercent = 0;
            GpuText = "N/A";
        }

        GpuSubText = snap.GpuTemperatureCelsius.HasValue
            ? $"{snap.GpuTemperatureCelsius:0}°C · {snap.GpuName}"
            : snap.GpuName;

        StoragePercent = snap.PrimaryDriveUsagePercent;
        StorageText = FormatUtility.FormatBytes(snap.PrimaryDriveFreeBytes);
        StorageSubText = isAr
            ? $"متاح من {FormatUtility.FormatBytes(snap.PrimaryDriveTotalBytes)} ({snap.PrimaryDriveLetter})"
            : $"Free of {FormatUtility.FormatBytes(snap.PrimaryDriveTotalBytes)} ({snap.PrimaryDriveLetter})";

        UptimeText = isAr 
            ? "مدة التشغيل: " + FormatUtility.FormatUptime(snap.SystemUptime)
            : "Uptime: " + FormatUtility.FormatUptime(snap.SystemUptime);

        // Either threshold alone is enough, and both are inclusive: RAM at 70% with the drive at
        // 92% counts as high usage, and RAM at exactly 85% does too.
        bool highUsage = snap.RamUsagePercent >= 85d || snap.PrimaryDriveUsagePercent >= 90d;
        StatusHeadline = isAr
            ? (highUsage ? "استهلاك الذاكرة أو مساحة القرص يحتاج انتباهك" : "النظام يعمل ضمن الحدود الطبيعية")
            : (highUsage ? "Resource usage or storage needs attention" : "System running within normal parameters");

        // Update historical charts
        PushChartPoint(CpuHistory, snap.CpuUsagePercent);
        PushChartPoint(RamHistory, snap.RamUsagePercent);
        // A missing GPU reading is charted as 0, so all three series grow at the same rate.
        PushChartPoint(GpuHistory, snap.GpuUsagePercent ?? 0);
    }

    /// <summary>
    /// Appends first and then removes at most one item, so the 33rd add drops index 0 and the count
    /// stays at 32.
    /// </summary>
    private static void PushChartPoint(ObservableCollection<double> col, double value)
    {
        col.Add(value);
        if (col.Count > 32)
        {
            col.RemoveAt(0);
        }
    }

    /// <summary>
    /// Each collection is cleared only after the awaits that feed it have finished. If the history
    /// call throws, nothing changes, and if a later call throws, the activities are already updated
    /// but the old recommendations remain.
    /// </summary>
    public async Task RefreshAsync()
    {
        bool isAr = _settings.Current.Language == AppLanguage.Arabic;

        // Update last scan string
        LastScanText = _settings.Current.LastScanUtc.HasValue
            ? (isAr ? "آخر فحص: " + _settings.Current.LastScanUtc.Value.ToLocalTime().ToString("g") : $"Last scan: {_settings.Current.LastScanUtc.Value.ToLocalTime():g}")
            : (isAr ? "آخر فحص: لم يتم بعد" : "Last scan: Not yet run");

        // 1. Load recent history activities
        var history = await _history.GetCleaningHistoryAsync(null, 4);
        RecentActivities.Clear();
        foreach (var record in history)
        {
            RecentActivities.Add(record);
        }

        // 2. Build dynamic recommendations from current system state
        var drives = await _storage.GetDrivesAsync();
        var startupApps = await _startup.GetStartupAppsAsync();
        // Uses the hardware service's current snapshot, not the one last passed to ApplySnapshot,
        // and passes isAr so the recommendation text matches the display language.
        var recommendations = await _optimizer.BuildRealRecommendationsAsync(_hardware.CurrentSnapshot, drives, startupApps, null, isAr);

        Recommendations.Clear();
        foreach (var rec in recommendations)
        {
            Recommendations.Add(rec);
        }
    }
}
