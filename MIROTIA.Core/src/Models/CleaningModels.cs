using MIROTIA.Core.Enums;

namespace MIROTIA.Core.Models;

public sealed class JunkCategoryItem
{
    public string Id { get; set; } = string.Empty;
    public string NameKey { get; set; } = string.Empty;
    public string DescriptionKey { get; set; } = string.Empty;
    public string TargetPathDisplay { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DisplayDescription { get; set; } = string.Empty;
    public SafetyLevel Safety { get; set; }
    public bool IsSelected { get; set; }
    public long FileCount { get; set; }
    public long EstimatedBytes { get; set; }
    public List<string> DiscoveredFiles { get; set; } = [];
}

public sealed class ScanProgressReport
{
    public string CurrentCategory { get; set; } = string.Empty;
    public long FilesAnalyzed { get; set; }
    public long EstimatedRecoverableBytes { get; set; }
    public double PercentComplete { get; set; }
}

public sealed class CleanProgressReport
{
    public string CurrentOperation { get; set; } = string.Empty;
    public string CurrentCategory { get; set; } = string.Empty;
    public long FilesProcessed { get; set; }
    public long TotalFiles { get; set; }
    public long BytesFreedSoFar { get; set; }
    public double PercentComplete => TotalFiles <= 0 ? 0 : Math.Min(100.0, FilesProcessed * 100.0 / TotalFiles);
}

public sealed class CleanSummaryResult
{
    public DateTime CompletedAtUtc { get; set; }
    public string OperationType { get; set; } = string.Empty;
    public List<string> CategoriesProcessed { get; set; } = [];
    public long EstimatedBytes { get; set; }
    public long FreedBytes { get; set; }
    public long RemovedFilesCount { get; set; }
    public long SkippedFilesCount { get; set; }
    public long FailedOperationsCount { get; set; }
    public List<string> Notes { get; set; } = [];
    public bool Cancelled { get; set; }
    public string Status => Cancelled ? "Cancelled" : FailedOperationsCount > 0 ? "Completed with errors" : "Completed";
}

public sealed class CleaningHistoryRecord
{
    public long Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string OperationType { get; set; } = string.Empty;
    public string Categories { get; set; } = string.Empty;
    public long FilesRemoved { get; set; }
    public long SpaceRecoveredBytes { get; set; }
    public long FailedOperations { get; set; }
    public string FinalStatus { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}
