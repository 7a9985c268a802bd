using MIROTIA.Core.Enums;

namespace MIROTIA.Core.Models;

public sealed class AppNotificationItem
{
    public long Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public NotificationSeverity Severity { get; set; }
    public bool IsRead { get; set; }
}

/// <summary>
/// A value the OS does not report stays at its empty or null default.
/// </summary>
public sealed class HardwareSnapshot
{
    public string ComputerName { get; set; } = Environment.MachineName;
    public bool IsElevated { get; set; }
    public TimeSpan SystemUptime { get; set; }

    public string CpuName { get; set; } = string.Empty;
    public double CpuUsagePercent { get; set; }
    public double? CpuClockMhz { get; set; }
    public double? CpuTemperatureCelsius { get; set; }
    public int CpuCores { get; set; }
    public int CpuThreads { get; set; }

    public double RamUsagePercent { get; set; }
    public ulong TotalRamBytes { get; set; }
    public ulong UsedRamBytes { get; set; }
    public ulong AvailableRamBytes { get; set; }

    public string GpuName { get; set; } = string.Empty;
    public double? GpuUsagePercent { get; set; }
    public double? GpuTemperatureCelsius { get; set; }
    public ulong? GpuDedicatedTotalBytes { get; set; }

    public string PrimaryDriveLetter { get; set; } = string.Empty;
    public ulong PrimaryDriveTotalBytes { get; set; }
    public ulong PrimaryDriveFreeBytes { get; set; }
    public double PrimaryDriveUsagePercent { get; set; }

    public double DownloadBytesPerSec { get; set; }
    public double UploadBytesPerSec { get; set; }
    public long TotalBytesReceived { get; set; }
    public long TotalBytesSent { get; set; }
}

public sealed class ProcessUsageInfo
{
    public int ProcessId { get; set; }
    public string Name { get; set; } = string.Empty;
    public double CpuPercent { get; set; }
    public long WorkingSetBytes { get; set; }
}

public sealed class RecommendationItem
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NotificationSeverity Severity { get; set; }
}

public sealed class DriveStorageInfo
{
    public string DriveLetter { get; set; } = string.Empty;
    public string VolumeLabel { get; set; } = string.Empty;
    public string FileSystem { get; set; } = string.Empty;
    public string DriveType { get; set; } = string.Empty;
    public ulong TotalBytes { get; set; }
    public ulong FreeBytes { get; set; }
    public double UsagePercent => TotalBytes == 0 ? 0 : (TotalBytes - FreeBytes) * 100.0 / TotalBytes;
}

public sealed class LargeFileEntry
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string DirectoryPath { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModifiedUtc { get; set; }
}

public enum StartupImpact
{
    NotMeasured,
    Measured
}

public sealed class StartupAppEntry
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public string RawCommand { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public StartupImpact Impact { get; set; }
    public bool CanToggle { get; set; }
}

public sealed class RestorePointEntry
{
    public int SequenceNumber { get; set; }
    public string Description { get; set; } = string.Empty;
    public string CreationTime { get; set; } = string.Empty;
    public string RestorePointType { get; set; } = string.Empty;
}

public sealed class QuickUtilityItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string CommandBadge { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ButtonLabel { get; set; } = string.Empty;
    public string Script { get; set; } = string.Empty;
    public bool RunInWindow { get; set; }
}

public sealed class TweakItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> Categories { get; set; } = [];
    public string ApplyScript { get; set; } = string.Empty;
    public string UnapplyScript { get; set; } = string.Empty;
    public bool IsApplied { get; set; }
    public bool IsBusy { get; set; }
}
