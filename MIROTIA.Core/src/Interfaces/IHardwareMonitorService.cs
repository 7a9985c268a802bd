using System;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface IHardwareMonitorService
{
    HardwareSnapshot CurrentSnapshot { get; }

    /// <summary>
    /// Raised from the sampling timer with each new snapshot, off the UI thread.
    /// </summary>
    event EventHandler<HardwareSnapshot>? SnapshotUpdated;

    Task<HardwareSnapshot> SampleNowAsync();
    void Start(int intervalMs);
    void UpdateInterval(int intervalMs);
}
