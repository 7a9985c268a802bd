using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

/// <summary>
/// Scan results carry the file lists that CleanAsync deletes, so cleaning acts on scan-time
/// findings.
/// </summary>
public interface ICleaningService
{
    /// <summary>Performs the read-only junk file scan operation.</summary>
    Task<IReadOnlyList<JunkCategoryItem>> ScanAsync(bool deepScan, IProgress<ScanProgressReport>? progress = null, CancellationToken ct = default);

    /// <summary>Executes confirmed file removal and records the result in history.</summary>
    Task<CleanSummaryResult> CleanAsync(IEnumerable<JunkCategoryItem> selectedCategories, IProgress<CleanProgressReport>? progress = null, CancellationToken ct = default);
}
