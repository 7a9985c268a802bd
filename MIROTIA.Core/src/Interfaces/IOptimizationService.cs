/*
 * Declares queries for the busiest processes and the active power plan, a power-plan setter that
 * returns a success flag with a message, and a builder that turns collected system data into
 * recommendations.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface IOptimizationService
{
    Task<IReadOnlyList<ProcessUsageInfo>> GetTopProcessesAsync(int limit = 25, CancellationToken ct = default);
    Task<string> GetActivePowerPlanNameAsync(CancellationToken ct = default);
    Task<(bool Ok, string Message)> SetPowerPlanAsync(string planName, CancellationToken ct = default);
    /// <summary>
    /// Combines a hardware snapshot with drive and startup data; the junk-scan categories may be
    /// left out.
    /// </summary>
    Task<IReadOnlyList<RecommendationItem>> BuildRealRecommendationsAsync(
        HardwareSnapshot snapshot,
        IReadOnlyList<DriveStorageInfo> drives,
        IReadOnlyList<StartupAppEntry> startupApps,
        IReadOnlyList<JunkCategoryItem>? lastScanCategories = null,
        bool isArabic = false);
}
