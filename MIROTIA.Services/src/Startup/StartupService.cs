/*
 * Builds the list of programs set to run at sign-in, and lets the current user's registry entries
 * be switched on or off. GetStartupAppsAsync runs on a thread-pool task and fills one list from
 * the user and machine Run keys and from the user and common Startup folders, then sorts it by
 * name. Registry entries take their enabled state from the matching StartupApproved\Run value.
 * SetStartupEnabledAsync writes that same value under the current user, so a later read reports
 * the new state.
 */
using System.Diagnostics;
using Microsoft.Win32;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.Services.Startup;

public sealed class StartupService : IStartupService
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    public Task<IReadOnlyList<StartupAppEntry>> GetStartupAppsAsync(CancellationToken ct = default)
        => Task.Run(() =>
        {
            var result = new List<StartupAppEntry>();
            // Each source catches its own errors except cancellation, so an unreadable key or
            // folder drops only its entries, while cancellation ends the whole task.
            AddRegistryEntries(Registry.CurrentUser, "HKCU", RunKey, ApprovedKey, true, result, ct);
            // Machine-wide entries read their approval state from the machine's StartupApproved\Run
            // list and are marked as not toggleable.
            AddRegistryEntries(Registry.LocalMachine, "HKLM", RunKey, ApprovedKey, false, result, ct);
            AddFolderEntries(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Startup folder", result, ct);
            AddFolderEntries(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Common startup folder", result, ct);
            return (IReadOnlyList<StartupAppEntry>)result.OrderBy(static x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }, ct);

    public Task<bool> SetStartupEnabledAsync(StartupAppEntry entry, bool enabled, CancellationToken ct = default)
        => Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // The approval value is only ever written under HKCU, so folder and HKLM entries
            // return false and the registry is left untouched.
            if (!entry.CanToggle || !entry.Location.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(ApprovedKey, true);
                if (key is null) return false;
                // Only the first of the 12 bytes is set: 2 to enable and 3 to disable. IsEnabled
                // reads 3 as disabled and 2 as enabled, so the written state reads back the same.
                var bytes = new byte[12];
                bytes[0] = enabled ? (byte)2 : (byte)3;
                key.SetValue(entry.Name, bytes, RegistryValueKind.Binary);
                // The entry changes only after the write succeeds; if anything throws, it keeps
                // its old state and the method returns false.
                entry.IsEnabled = enabled;
                return true;
            }
            catch { return false; }
        }, ct);

    private static void AddRegistryEntries(RegistryKey root, string rootName, string runPath, string approvedPath, bool canToggle, List<StartupAppEntry> result, CancellationToken ct)
    {
        try
        {
            using var run = root.OpenSubKey(runPath, false);
            if (run is null) return;
            using var approved = root.OpenSubKey(approvedPath, false);
            // The catch sits outside the loop, so a failure partway through keeps the entries
            // already added.
            foreach (var name in run.GetValueNames())
            {
                ct.ThrowIfCancellationRequested();
                // A null value becomes an empty command and then an empty path, which gives
                // Publisher Unknown and Impact NotMeasured.
                var raw = run.GetValue(name)?.ToString() ?? string.Empty;
                var exe = ExtractExecutablePath(raw);
                var enabled = IsEnabled(approved?.GetValue(name) as byte[]);
                result.Add(new StartupAppEntry
                {
                    Id = rootName + "\\" + runPath + "\\" + name,
                    Name = name,
                    Publisher = ResolvePublisher(exe),
                    ExecutablePath = exe,
                    RawCommand = raw,
                    Location = rootName + "\\" + runPath,
                    IsEnabled = enabled,
                    Impact = File.Exists(exe) ? StartupImpact.Measured : StartupImpact.NotMeasured,
                    CanToggle = canToggle
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    private static void AddFolderEntries(string folder, string location, List<StartupAppEntry> result, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                ct.ThrowIfCancellationRequested();
                var name = Path.GetFileNameWithoutExtension(file);
                // Skips files named desktop in any case and with any extension, such as
                // desktop.ini.
                if (name.Equals("desktop", StringComparison.OrdinalIgnoreCase)) continue;
                result.Add(new StartupAppEntry
                {
                    Id = "folder_" + file,
                    Name = name,
                    Publisher = "Local startup item",
                    ExecutablePath = file,
                    RawCommand = file,
                    Location = location,
                    IsEnabled = true,
                    Impact = StartupImpact.NotMeasured,
                    CanToggle = false
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    private static bool IsEnabled(byte[]? status)
    {
        // A missing or empty approval value counts as enabled; otherwise only a first byte of 0x03
        // or 0x07 counts as disabled.
        if (status is null || status.Length == 0) return true;
        return status[0] != 0x03 && status[0] != 0x07;
    }

    private static string ExtractExecutablePath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        raw = raw.Trim();
        // A quoted command returns the text between the first two quotes, so "C:\a b\x.exe" -min
        // gives C:\a b\x.exe. Empty quotes fall through to the checks below.
        if (raw.StartsWith('"'))
        {
            int end = raw.IndexOf('"', 1);
            if (end > 1) return raw[1..end];
        }
        // Unquoted commands are cut just after the first .exe, so C:\app.exe --tray gives
        // C:\app.exe. Text with no .exe, or starting with it, falls back to the part before the
        // first space.
        int exe = raw.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0) return raw[..(exe + 4)];
        return raw.Split(' ')[0];
    }

    private static string ResolvePublisher(string exe)
    {
        try
        {
            // A missing file, blank CompanyName or read error all give Unknown.
            if (File.Exists(exe))
            {
                var info = FileVersionInfo.GetVersionInfo(exe);
                if (!string.IsNullOrWhiteSpace(info.CompanyName)) return info.CompanyName.Trim();
            }
        }
        catch { }
        return "Unknown";
    }
}
