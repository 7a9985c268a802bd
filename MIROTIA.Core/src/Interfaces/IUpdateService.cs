/*
 * Reports the running version, evaluates a manifest against a version, checks a manifest URL,
 * downloads an installer with an optional SHA-256 value and progress reporting, and launches it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface IUpdateService
{
    string GetCurrentVersion();
    UpdateCheckResult EvaluateManifest(UpdateManifest manifest, string currentVersion);
    Task<UpdateCheckResult> CheckForUpdateAsync(string manifestUrl, CancellationToken ct = default);
    /// <summary>
    /// InstallerPath is declared nullable alongside the Success flag and a message.
    /// </summary>
    Task<(bool Success, string? InstallerPath, string Message)> DownloadUpdateAsync(
        string downloadUrl,
        string? expectedSha256 = null,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken ct = default);
    bool LaunchInstallerAndPrepareRestart(string installerPath);
}
