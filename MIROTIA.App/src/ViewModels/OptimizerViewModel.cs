/*
 * Fills an optimizer screen's bindable text and process list from a hardware monitor's snapshot
 * and an optimization service. It also applies a power plan, showing the service's message and
 * re-reading the plan name only when the change succeeds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MIROTIA.Core;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class OptimizerViewModel : ObservableObject
{
    private readonly IOptimizationService _optimizer;
    private readonly IHardwareMonitorService _hardware;

    public ObservableCollection<ProcessUsageInfo> TopProcesses { get; } = [];

    [ObservableProperty]
    private string _activePowerPlan = "Detecting...";

    [ObservableProperty]
    private string _memorySummary = string.Empty;

    [ObservableProperty]
    private string _cpuSummary = string.Empty;

    [ObservableProperty]
    private string _powerFeedback = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    public OptimizerViewModel(IOptimizationService optimizer, IHardwareMonitorService hardware)
    {
        _optimizer = optimizer;
        _hardware = hardware;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // IsLoading is cleared in the finally block, so a service call that throws still ends the
        // loading state.
        IsLoading = true;
        try
        {
            HardwareSnapshot snap = _hardware.CurrentSnapshot;
            // Percentages use the 0.# format, so 42.37 shows as 42.4 and 42.0 shows as 42.
            MemorySummary = $"Used: {FormatUtility.FormatBytes(snap.UsedRamBytes)} / {FormatUtility.FormatBytes(snap.TotalRamBytes)} ({snap.RamUsagePercent:0.#}%) — Available: {FormatUtility.FormatBytes(snap.AvailableRamBytes)}";
            CpuSummary = $"{snap.CpuName} — Usage: {snap.CpuUsagePercent:0.#}% ({snap.CpuCores} Cores / {snap.CpuThreads} Threads)";

            ActivePowerPlan = await _optimizer.GetActivePowerPlanNameAsync();

            // Requests 30 processes, then clears the collection and refills it item by item so
            // bound views see the new list.
            var topProcesses = await _optimizer.GetTopProcessesAsync(30);
            TopProcesses.Clear();
            foreach (var p in topProcesses)
                TopProcesses.Add(p);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task ApplyPowerPlanAsync(string planName)
    {
        var (ok, msg) = await _optimizer.SetPowerPlanAsync(planName);
        PowerFeedback = msg;
        // On failure the shown plan name stays as it was and only the feedback message changes.
        if (ok)
        {
            ActivePowerPlan = await _optimizer.GetActivePowerPlanNameAsync();
        }
    }
}
