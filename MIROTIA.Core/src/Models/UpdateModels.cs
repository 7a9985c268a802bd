namespace MIROTIA.Core.Models;

public sealed class UpdateManifest
{
    public string LatestVersion { get; set; } = string.Empty;
    public string MinimumRequiredVersion { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;
    public string WebsiteUrl { get; set; } = string.Empty;
    public string? Sha256 { get; set; }
    public string ReleaseNotesEn { get; set; } = string.Empty;
    public string ReleaseNotesAr { get; set; } = string.Empty;
}

public sealed class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; set; }
    public bool IsMandatory { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string WebsiteUrl { get; set; } = string.Empty;
    public string? Sha256 { get; set; }
    public string ReleaseNotesEn { get; set; } = string.Empty;
    public string ReleaseNotesAr { get; set; } = string.Empty;
    public bool CheckFailed { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}

public sealed record UpdateDownloadProgress(long BytesReceived, long? TotalBytes, double Percent);
