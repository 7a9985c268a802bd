/*
 * Wraps Windows system utilities: launching built-in tools through the shell, reading network,
 * disk, OS and update-policy details, toggling a per-user startup entry, and managing restore
 * points. Readers query the registry, WMI through ManagementObjectSearcher, or network interfaces,
 * mostly on thread-pool tasks, and return fixed ew.fp text when nothing is found. Restore-point
 * listing, restoring and deleting, as well as update-policy changes, go through PowerShellRunner,
 * whose (Ok, Message) result is either passed on or, for listing, parsed as JSON. Several methods
 * catch failures and return fallback text or false, while the launchers let Process.Start errors
 * reach the caller.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using System.Management;
using MIROTIA.Core;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;
using MIROTIA.Services.Common;

namespace MIROTIA.Services.SystemTools;

public sealed class SystemToolsService : ISystemToolsService
{
    /// <summary>
    /// This is the per-user Run key under HKEY_CURRENT_USER, and the value named AppRunValueName
    /// holds the quoted executable path.
    /// </summary>
    private const string RunKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string AppRunValueName = "MIROTIA";

    /// <summary>
    /// Each launcher starts its process through the shell and returns at once without waiting for
    /// it.
    /// </summary>
    public void LaunchDiskCleanup() =>
        Process.Start(new ProcessStartInfo(ew.fp.Q())
        {
            UseShellExecute = true
        });
    public void LaunchSystemInformation() =>
        Process.Start(new ProcessStartInfo(ew.fp.q())
        {
            UseShellExecute = true
        });
    public void LaunchCheckDiskPrompt() =>
        Process.Start(new ProcessStartInfo(ew.fp.R(), ew.fp.r())
        {
            UseShellExecute = true
        });
    public void LaunchRestorePointsUi() =>
        Process.Start(new ProcessStartInfo(ew.fp.S())
        {
            UseShellExecute = true
        });

    /// <summary>
    /// Blank input does nothing. An existing file and an existing directory each get their own
    /// argument form, built from ew.fp pieces around the path, and a path that is neither is
    /// ignored.
    /// </summary>
    public void OpenFileLocation(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        if (File.Exists(filePath))
            Process.Start(new ProcessStartInfo(ew.fp.s(), ew.fp.T() + filePath + ew.fp.N())
            {
                UseShellExecute = true
            });
        else if (Directory.Exists(filePath))
            Process.Start(new ProcessStartInfo(ew.fp.s(), ew.fp.N() + filePath + ew.fp.N())
            {
                UseShellExecute = true
            });
    }

    public async Task<(bool Ok, string Message)> TryCreateRestorePointAsync(string description, CancellationToken ct = default)
    {
        // The description is reduced to letters, digits, spaces, hyphens and underscores before it
        // is placed inside the arguments, so "Pre-update; v2!" becomes "Pre-update v2". A null
        // description, or one that filters down to nothing, uses ew.fp.df() instead.
        var safeDescription = new string((description ?? ew.fp.df()).Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_').ToArray());
        if (string.IsNullOrWhiteSpace(safeDescription)) safeDescription = ew.fp.df();

        try
        {
            var psi = new ProcessStartInfo(ew.fp.M(), ew.fp.dG() + safeDescription + ew.fp.dg())
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = new Process { StartInfo = psi };
            process.Start();
            // Standard error is read to the end before the wait for exit, and its text becomes the
            // failure message.
            var err = await process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            // Exit code 0 counts as success. Otherwise the trimmed error text is returned, or
            // ew.fp.dI() when that text is blank. Cancellation throws and is caught below like any
            // other failure, which returns its message.
            return process.ExitCode == 0
                ? (true, ew.fp.dH() + safeDescription + ew.fp.dh())
                : (false, string.IsNullOrWhiteSpace(err) ? ew.fp.dI() : err.Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public Task<string> GetNetworkSummaryAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var sb = new StringBuilder();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                ct.ThrowIfCancellationRequested();
                // Only interfaces that are up and not loopback are listed, one line each. Each
                // line holds the name, the type, the first IPv4 address or fallback text, and the
                // DNS servers joined by ew.fp.Bn().
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var props = ni.GetIPProperties();
                var ipv4 = props.UnicastAddresses.FirstOrDefault(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? ew.fp.Ci();
                var dns = string.Join(ew.fp.Bn(), props.DnsAddresses.Select(d => d.ToString()));
                sb.AppendLine(ni.Name + ew.fp.ak() + ni.NetworkInterfaceType + ew.fp.db() + ipv4 + ew.fp.dC() + (string.IsNullOrWhiteSpace(dns) ? ew.fp.dc() : dns));
            }
            // When no interface qualifies, the result is the ew.fp.dD() text rather than an empty
            // string.
            return sb.Length > 0 ? sb.ToString().TrimEnd() : ew.fp.dD();
        }, ct);

    public Task<string> GetWindowsUpdateStatusAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(ew.fp.DZ());
                var value = key?.GetValue(ew.fp.Dz());
                // Only an int value equal to 1 gives ew.fp.dd(); a missing key, a missing value or
                // any other value gives ew.fp.dE().
                if (value is int i && i == 1)
                    return ew.fp.dd();
                return ew.fp.dE();
            }
            catch
            {
                return ew.fp.de();
            }
        }, ct);

    public Task<string> GetDiskHardwareInfoAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var sb = new StringBuilder();
            try
            {
                using var searcher = new ManagementObjectSearcher(ew.fp.Dq());
                using var disks = searcher.Get();
                // Each WMI object is disposed at the end of its iteration. Missing properties fall
                // back to ew.fp text, and a missing size becomes 0 bytes before it is formatted.
                foreach (ManagementObject d in disks)
                {
                    using var disk = d;
                    ct.ThrowIfCancellationRequested();
                    var model = d[ew.fp.DR()]?.ToString()?.Trim() ?? ew.fp.Dr();
                    var iface = d[ew.fp.DS()]?.ToString()?.Trim() ?? ew.fp.CZ();
                    var serial = d[ew.fp.Ds()]?.ToString()?.Trim() ?? ew.fp.p();
                    var size = d[ew.fp.DT()] != null ? Convert.ToUInt64(d[ew.fp.DT()]!) : 0UL;
                    sb.AppendLine(model + ew.fp.Dt() + iface + ew.fp.Dt() + FormatUtility.FormatBytes(size) + (string.IsNullOrWhiteSpace(serial) ? ew.fp.p() : ew.fp.ak() + serial + ew.fp.ag()));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
            // The exception filter lets cancellation through, while any other failure keeps the
            // lines gathered so far; if there are no lines at all, the result is ew.fp.DU().
            return sb.Length > 0 ? sb.ToString().TrimEnd() : ew.fp.DU();
        }, ct);

    public Task<string> GetWindowsVersionDetailsAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The registry display value falls back to ew.fp.p() when it is absent. Only the
                // first operating-system object is used, because the method returns inside the
                // loop; if the query yields nothing or throws, Environment.OSVersion.VersionString
                // is returned.
                var display = Registry.GetValue(ew.fp.Du(), ew.fp.DV(), ew.fp.p())?.ToString() ?? ew.fp.p();
                using var searcher = new ManagementObjectSearcher(ew.fp.Dv());
                foreach (ManagementObject os in searcher.Get())
                {
                    var caption = os[ew.fp.CM()]?.ToString()?.Trim() ?? ew.fp.CI();
                    var version = os[ew.fp.Cm()]?.ToString()?.Trim() ?? ew.fp.p();
                    var build = os[ew.fp.DW()]?.ToString()?.Trim() ?? ew.fp.p();
                    var arch = os[ew.fp.Dw()]?.ToString()?.Trim() ?? ew.fp.p();
                    return ($"{caption}{ew.fp.DX()}{display}{ew.fp.Dx()}{version}{ew.fp.DY()}{build}{ew.fp.Bn()}{arch}{ew.fp.ag()}")
                        .Replace(ew.fp.Dy(), ew.fp.DX());
                }
            }
            catch
            {
            }
            return Environment.OSVersion.VersionString;
        }, ct);

    public bool SetStartWithWindows(bool enabled, string executablePath)
    {
        try
        {
            // CreateSubKey opens the key, creating it first if it does not exist.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            if (key is null) return false;
            if (enabled)
            {
                if (string.IsNullOrWhiteSpace(executablePath)) return false;
                // The path is stored with ew.fp.N() on both sides, and enabling with a blank path
                // returns false before the key is touched. Disabling passes false to DeleteValue,
                // so a value that is already absent still counts as success.
                key.SetValue(AppRunValueName, ew.fp.N() + executablePath + ew.fp.N(), RegistryValueKind.String);
            }
            else
                key.DeleteValue(AppRunValueName, false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<RestorePointEntry>> GetRestorePointsAsync(CancellationToken ct = default)
    {
        var (ok, json) = await PowerShellRunner.RunAsync(
            ew.fp.dF(),
            ct: ct);
        // A failed run or empty output gives an empty list without any parsing.
        if (!ok || string.IsNullOrWhiteSpace(json))
            return Array.Empty<RestorePointEntry>();

        var list = new List<RestorePointEntry>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Both a JSON array and a lone object are accepted. Any other JSON kind yields
            // nothing, and an exception keeps whatever entries were already added.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in doc.RootElement.EnumerateArray())
                    list.Add(ParseRestorePoint(el));
            }
            else if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                list.Add(ParseRestorePoint(doc.RootElement));
            }
        }
        catch
        {
        }
        // Entries are ordered newest first by sequence number, and those without a readable number
        // sort last with 0.
        return list.OrderByDescending(x => x.SequenceNumber).ToList();
    }

    private static RestorePointEntry ParseRestorePoint(JsonElement el)
    {
        // Every field is optional. A sequence number that is missing or not an Int32 becomes 0, a
        // missing description becomes ew.fp.Z(), and the time and type are kept as text through
        // ToString.
        var seq = el.TryGetProperty(ew.fp.Y(), out var s) && s.TryGetInt32(out var n)
            ? n
            : 0;
        var desc = el.TryGetProperty(ew.fp.y(), out var d) ? d.GetString() ?? ew.fp.Z() : ew.fp.Z();
        var date = el.TryGetProperty(ew.fp.z(), out var cr) ? cr.ToString() : ew.fp.p();
        var type = el.TryGetProperty(ew.fp.aA(), out var t) ? t.ToString() : ew.fp.p();
        return new RestorePointEntry
        {
            SequenceNumber = seq,
            Description = desc,
            CreationTime = date,
            RestorePointType = type
        };
    }

    public Task<(bool Ok, string Message)> RestoreToPointAsync(int sequenceNumber, CancellationToken ct = default)
    {
        // Zero or negative numbers are rejected without starting PowerShell, and a valid number is
        // appended to the ew.fp.U() script text.
        if (sequenceNumber <= 0)
            return Task.FromResult((false, ew.fp.u()));
        return PowerShellRunner.RunAsync(
            $"{ew.fp.U()}{sequenceNumber}",
            ct: ct);
    }

    public Task<(bool Ok, string Message)> DeleteAllRestorePointsAsync(CancellationToken ct = default)
        => PowerShellRunner.RunAsync(ew.fp.V(), ct: ct);

    public Task<string> GetWindowsUpdatePolicyModeAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var wu = Registry.LocalMachine.OpenSubKey(ew.fp.DZ());
                var noAuto = wu?.GetValue(ew.fp.Dz());
                // The checks run in order. An int 1 under the first key wins; otherwise an int of
                // exactly 365 under the second key gives ew.fp.v(), and anything else, errors
                // included, gives ew.fp.dB().
                if (noAuto is int v && v == 1)
                    return ew.fp.W();

                using var au = Registry.LocalMachine.OpenSubKey(ew.fp.dA());
                var days = au?.GetValue(ew.fp.da());
                if (days is int d && d == 365)
                    return ew.fp.v();
                return ew.fp.dB();
            }
            catch
            {
                return ew.fp.dB();
            }
        }, ct);

    public Task<(bool Ok, string Message)> SetWindowsUpdatePolicyModeAsync(string mode, CancellationToken ct = default)
    {
        // The lowercased mode is compared with ew.fp.v() and ew.fp.W(), the same texts
        // GetWindowsUpdatePolicyModeAsync returns, and any other mode selects ew.fp.x(). A null
        // mode throws before PowerShell runs.
        var lowered = mode.ToLowerInvariant();
        var script = lowered == ew.fp.v()
            ? ew.fp.w()
            : lowered == ew.fp.W()
                ? ew.fp.X()
                : ew.fp.x();
        return PowerShellRunner.RunAsync(script, ct: ct);
    }

    /// <summary>
    /// The script is passed through unchanged, and inWindow is forwarded as openVisibleWindow.
    /// </summary>
    public Task<(bool Ok, string Message)> RunPowerShellUtilityAsync(string script, bool inWindow = false, CancellationToken ct = default) =>
        PowerShellRunner.RunAsync(script, ct: ct, openVisibleWindow: inWindow);
}
