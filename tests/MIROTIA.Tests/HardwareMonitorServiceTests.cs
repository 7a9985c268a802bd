using System.Diagnostics;
using MIROTIA.Core.Models;
using MIROTIA.Services.Hardware;

namespace MIROTIA.Tests;

public class HardwareMonitorServiceTests
{
    [Fact]
    public async Task TwoSamplesGiveCpuMemoryUptimeAndDriveAndTheTimerRaisesSnapshots()
    {
        var monitor = new HardwareMonitorService();
        // This first sample is the baseline, and CPU usage is taken from the second.
        await monitor.SampleNowAsync();
        // Keeps one core busy between the samples, so the CPU figure cannot honestly be zero.
        var busy = Stopwatch.StartNew();
        while (busy.ElapsedMilliseconds < 300) { }
        var snap = await monitor.SampleNowAsync();

        Assert.Same(snap, monitor.CurrentSnapshot);
        Assert.InRange(snap.CpuUsagePercent, 0.1, 100);
        Assert.True(snap.TotalRamBytes > 0);
        // Used plus available must equal total exactly.
        Assert.Equal(snap.TotalRamBytes, snap.UsedRamBytes + snap.AvailableRamBytes);
        Assert.InRange(snap.RamUsagePercent, 0.1, 100);
        Assert.True(snap.SystemUptime > TimeSpan.Zero);
        Assert.NotEmpty(snap.PrimaryDriveLetter);
        Assert.True(snap.PrimaryDriveTotalBytes > 0);
        Assert.InRange(snap.PrimaryDriveUsagePercent, 0, 100);

        var raised = new TaskCompletionSource<HardwareSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        monitor.SnapshotUpdated += (_, s) => raised.TrySetResult(s);
        // A 50 ms timer is awaited for at most 10 s.
        monitor.Start(50);
        var fromTimer = await raised.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Each timer tick produces a new snapshot object.
        Assert.NotSame(snap, fromTimer);
        Assert.True(fromTimer.TotalRamBytes > 0);
        // Timeout.Infinite stops the timer so it does not outlive the test.
        monitor.UpdateInterval(Timeout.Infinite);
    }
}
