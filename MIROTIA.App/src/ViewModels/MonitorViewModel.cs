/*
 * Turns hardware snapshots into display-ready text and percentages for a monitoring view, and
 * keeps short rolling histories for charts. ApplySnapshot is called from outside with each
 * HardwareSnapshot. It overwrites every bound property and appends one point to each of the three
 * series. Drive details are loaded separately through RefreshDrivesAsync. Changing the selected
 * interval index passes a period in milliseconds to the hardware service.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MIROTIA.Core;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class MonitorViewModel : ObservableObject
{
    private readonly IHardwareMonitorService _hardware;
    private readonly IStorageService _storage;

    /// <summary>
    /// Each series keeps only the latest 45 samples, oldest first, because Push removes the front
    /// item once the count passes 45.
    /// </summary>
    public ObservableCollection<double> CpuSeries { get; } = new();
    public ObservableCollection<double> RamSeries { get; } = new();
    public ObservableCollection<double> GpuSeries { get; } = new();
    public ObservableCollection<DriveStorageInfo> Drives { get; } = new();

    [ObservableProperty] private string _cpuName = string.Empty;
    [ObservableProperty] private double _cpuPercent;
    [ObservableProperty] private string _cpuTemp = "N/A";
    [ObservableProperty] private string _cpuClock = "N/A";
    [ObservableProperty] private string _cpuCoresThreads = string.Empty;

    [ObservableProperty] private double _ramPercent;
    [ObservableProperty] private string _ramUsedTotal = string.Empty;
    [ObservableProperty] private string _ramAvailable = string.Empty;

    [ObservableProperty] private string _gpuName = "N/A";
    [ObservableProperty] private double _gpuPercent;
    [ObservableProperty] private string _gpuUsageText = "N/A";
    [ObservableProperty] private string _gpuTemp = "N/A";
    [ObservableProperty] private string _gpuVram = "N/A";

    [ObservableProperty] private string _networkDown = "0 B/s";
    [ObservableProperty] private string _networkUp = "0 B/s";
    [ObservableProperty] private string _networkTotals = string.Empty;

    /// <summary>
    /// Index into the interval choices mapped in OnSelectedIntervalIndexChanged, where the default
    /// 1 means 1000 ms. Setting the default here does not run the change handler, so the service
    /// hears of an interval only when the index changes.
    /// </summary>
    [ObservableProperty] private int _selectedIntervalIndex = 1;

    public MonitorViewModel(IHardwareMonitorService hardware, IStorageService storage)
    {
        _hardware = hardware;
        _storage = storage;
    }

    public async Task RefreshDrivesAsync()
    {
        var drives = await _storage.GetDrivesAsync();
        // The list is emptied only after the await completes, then refilled in place, so anything
        // bound to this same collection instance sees the new drives.
        Drives.Clear();
        foreach (var d in drives)
            Drives.Add(d);
    }

    public void ApplySnapshot(HardwareSnapshot snap)
    {
        CpuName = snap.CpuName;
        CpuPercent = snap.CpuUsagePercent;
        // A reading without a value shows as "N/A" instead of a number; for example, a null CPU
        // temperature gives "N/A".
        CpuTemp = snap.CpuTemperatureCelsius.HasValue ? $"{snap.CpuTemperatureCelsius:0.0} °C" : "N/A";
        CpuClock = snap.CpuClockMhz.HasValue ? $"{snap.CpuClockMhz:0} MHz" : "N/A";
        CpuCoresThreads = $"{snap.CpuCores} Cores / {snap.CpuThreads} Threads";

        RamPercent = snap.RamUsagePercent;
        RamUsedTotal = $"{FormatUtility.FormatBytes(snap.UsedRamBytes)} / {FormatUtility.FormatBytes(snap.TotalRamBytes)}";
        RamAvailable = $"Available: {FormatUtility.FormatBytes(snap.AvailableRamBytes)}";

        GpuName = snap.GpuName;
        // A missing GPU usage counts as 0 for the gauge and the chart, while GpuUsageText shows
        // "N/A".
        GpuPercent = snap.GpuUsagePercent ?? 0;
        GpuUsageText = snap.GpuUsagePercent.HasValue ? $"{snap.GpuUsagePercent:0}%" : "N/A";
        GpuTemp = snap.GpuTemperatureCelsius.HasValue ? $"{snap.GpuTemperatureCelsius:0.0} °C" : "N/A";
        GpuVram = snap.GpuDedicatedTotalBytes.HasValue ? FormatUtility.FormatBytes(snap.GpuDedicatedTotalBytes.Value) : "N/A";

        NetworkDown = FormatUtility.FormatSpeed(snap.DownloadBytesPerSec);
        NetworkUp = FormatUtility.FormatSpeed(snap.UploadBytesPerSec);
        NetworkTotals = $"Rx: {FormatUtility.FormatBytes(snap.TotalBytesReceived)} | Tx: {FormatUtility.FormatBytes(snap.TotalBytesSent)}";

        Push(CpuSeries, snap.CpuUsagePercent);
        Push(RamSeries, snap.RamUsagePercent);
        Push(GpuSeries, snap.GpuUsagePercent ?? 0);
    }

    private static void Push(ObservableCollection<double> list, double val)
    {
        list.Add(val);
        // With 45 items, adding a 46th raises the count to 46, so index 0 is removed and the count
        // returns to 45.
        if (list.Count > 45) list.RemoveAt(0);
    }

    partial void OnSelectedIntervalIndexChanged(int value)
    {
        // Any index outside 0 to 3 falls back to 1000 ms; for example, 7 maps to 1000.
        var ms = value switch
        {
            0 => 500,
            1 => 1000,
            2 => 2000,
            3 => 5000,
            _ => 1000
        };
        _hardware.UpdateInterval(ms);
    }
}
