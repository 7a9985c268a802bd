/*
 * Groups system utilities: launchers for built-in Windows tools, async restore-point,
 * update-policy and PowerShell operations that return a success flag with a message,
 * string-returning information queries, and a start-with-Windows toggle.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface ISystemToolsService
{
    void LaunchDiskCleanup();
    void LaunchSystemInformation();
    void LaunchCheckDiskPrompt();
    void LaunchRestorePointsUi();
    void OpenFileLocation(string filePath);
    Task<(bool Ok, string Message)> TryCreateRestorePointAsync(string description, CancellationToken ct = default);
    Task<IReadOnlyList<RestorePointEntry>> GetRestorePointsAsync(CancellationToken ct = default);
    /// <summary>
    /// Selects the restore point by its integer sequence number.
    /// </summary>
    Task<(bool Ok, string Message)> RestoreToPointAsync(int sequenceNumber, CancellationToken ct = default);
    Task<(bool Ok, string Message)> DeleteAllRestorePointsAsync(CancellationToken ct = default);
    Task<string> GetWindowsUpdatePolicyModeAsync(CancellationToken ct = default);
    Task<(bool Ok, string Message)> SetWindowsUpdatePolicyModeAsync(string mode, CancellationToken ct = default);
    /// <summary>
    /// The script is passed as a string, and inWindow defaults to false.
    /// </summary>
    Task<(bool Ok, string Message)> RunPowerShellUtilityAsync(string script, bool inWindow = false, CancellationToken ct = default);
    Task<string> GetNetworkSummaryAsync(CancellationToken ct = default);
    Task<string> GetWindowsUpdateStatusAsync(CancellationToken ct = default);
    Task<string> GetDiskHardwareInfoAsync(CancellationToken ct = default);
    Task<string> GetWindowsVersionDetailsAsync(CancellationToken ct = default);
    /// <summary>
    /// Unlike most members this one is synchronous; it takes the executable path with the on or off
    /// flag and returns a bool.
    /// </summary>
    bool SetStartWithWindows(bool enabled, string executablePath);
}
