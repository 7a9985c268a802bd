/*
 * Manages Windows applications through PowerShell: it reads a JSON catalog of installable apps,
 * checks for and installs the winget or Chocolatey package managers, installs or removes catalog
 * apps in batches, lists installed programs from the registry Uninstall keys and Store packages,
 * and uninstalls selected entries. Every external action goes through PowerShellRunner.RunAsync,
 * and its success flag decides each reported result. The installed list is cached in one field,
 * and batch and uninstall runs clear it so the next listing queries again. One list of protected
 * name fragments both hides entries from the installed list and blocks their removal.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;
using MIROTIA.Services.Common;

namespace MIROTIA.Services.Apps;

public sealed class AppManagementService : IAppManagementService
{
    private readonly string _catalogPath;
    /// <summary>
    /// Holds the last parsed installed-apps list; it stays null until a listing parses, and is
    /// reset to null after any batch or uninstall run.
    /// </summary>
    private IReadOnlyList<InstalledAppEntry>? _installedCache;

    public AppManagementService(string? catalogPath = null)
    {
        // With no path given, the catalog is read from wwwroot next to the running application's
        // base directory.
        _catalogPath = catalogPath ?? Path.Combine(AppContext.BaseDirectory, "wwwroot", "app-catalog.json");
    }

    public async Task<IReadOnlyList<CatalogAppItem>> LoadCatalogAsync(CancellationToken ct = default)
    {
        // A missing file, invalid JSON, or a root that is not an array all yield an empty list;
        // EnumerateArray throws on a non-array root, which the catch below handles.
        if (!File.Exists(_catalogPath)) return Array.Empty<CatalogAppItem>();
        try
        {
            var raw = await File.ReadAllTextAsync(_catalogPath, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            var items = new List<CatalogAppItem>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // For example, an element with id "git" and no name or category becomes Name "git"
                // and Category "Other"; an element without an id is dropped at the check below.
                var id = el.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? string.Empty) : string.Empty;
                var name = el.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? id) : id;
                var category = el.TryGetProperty("category", out var catEl) ? (catEl.GetString() ?? "Other") : "Other";
                var chocoId = el.TryGetProperty("chocolateyId", out var chocoEl) ? (chocoEl.GetString() ?? string.Empty) : string.Empty;
                if (!string.IsNullOrWhiteSpace(id))
                    items.Add(new CatalogAppItem { Id = id, Name = name, Category = category, ChocolateyId = chocoId });
            }
            // Sorting ignores case, so "git" and "Git" order the same.
            return items.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            return Array.Empty<CatalogAppItem>();
        }
    }

    public async Task<bool> IsPackageManagerInstalledAsync(string manager, CancellationToken ct = default)
    {
        // Both managers are looked up on PATH with Get-Command; the script exits 1 when the
        // command is missing, so PowerShellRunner reports failure.
        var name = manager.Equals("winget", StringComparison.OrdinalIgnoreCase) ? "winget" : "choco";
        // Any manager value other than "winget", compared ignoring case, is checked as choco.
        var (ok, _) = await PowerShellRunner.RunAsync($"if (-not (Get-Command {name} -ErrorAction SilentlyContinue)) {{ exit 1 }}", null, false, ct).ConfigureAwait(false);
        return ok;
    }

    public Task<(bool Success, string Output)> InstallPackageManagerAsync(string manager, IProgress<string>? output = null, CancellationToken ct = default)
    {
        // Any value other than "winget" runs the Chocolatey install script inside a process-scoped
        // execution-policy bypass; progress lines go to the caller's output.
        return PowerShellRunner.RunAsync(manager.Equals("winget", StringComparison.OrdinalIgnoreCase)
            ? "winget install Microsoft.DesktopAppInstaller -e --source winget --accept-source-agreements --accept-package-agreements"
            : "Set-ExecutionPolicy Bypass -Scope Process -Force; [System.Net.ServicePointManager]::SecurityProtocol = [System.Net.ServicePointManager]::SecurityProtocol -bor 3072; iex ((New-Object System.Net.WebClient).DownloadString('https://community.chocolatey.org/install.ps1'))", lineProgress: output, ct: ct);
    }

    /// <summary>
    /// Returns false if any id is skipped or fails, but keeps processing the remaining ids; only a
    /// cancellation stops the loop early, by throwing.
    /// </summary>
    public async Task<bool> RunCatalogBatchAsync(string action, IEnumerable<string> appIds, string source, IProgress<string>? output = null, CancellationToken ct = default)
    {
        var overallSuccess = true;
        var isUninstall = action.Equals("uninstall", StringComparison.OrdinalIgnoreCase);
        foreach (var appId in appIds)
        {
            ct.ThrowIfCancellationRequested();
            // Only the first space-separated token is used, so "Git.Git --force" becomes "Git.Git"
            // before the id check.
            var safeId = appId.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
            if (!PowerShellRunner.IsSafePackageId(safeId))
            {
                output?.Report("Skipping unsafe App Id: " + appId);
                overallSuccess = false;
                continue;
            }
            output?.Report($"[{(isUninstall ? "REMOVE" : "INSTALL")}] {safeId} via {source}...");
            // Any source other than winget uses choco, with -y so the run does not wait for
            // confirmation.
            var command = source.Equals("winget", StringComparison.OrdinalIgnoreCase)
                ? (isUninstall ? $"winget uninstall --id {safeId} -e --accept-source-agreements" : $"winget install --id {safeId} -e --accept-source-agreements")
                : (isUninstall ? $"choco uninstall {safeId} -y" : $"choco install {safeId} -y");
            // A missing winget/choco exits 1 and the manager's own exit code is passed back, so a
            // failed command is not reported as success.
            var (ok, result) = await PowerShellRunner.RunAsync($"try {{ {command} }} catch {{ exit 1 }}; exit $LASTEXITCODE", output, false, ct).ConfigureAwait(false);
            // Output containing "already installed" counts as success even when the exit code is
            // non-zero, so reinstalling an app does not mark the batch as failed.
            if (ok || result.Contains("already installed", StringComparison.OrdinalIgnoreCase))
                output?.Report($"[OK] {safeId}");
            else
            {
                output?.Report($"[FAILED] {safeId} {result}");
                overallSuccess = false;
            }
        }
        // Installs and removals change what is on the machine, so the next GetInstalledAppsAsync
        // call must query again.
        _installedCache = null;
        return overallSuccess;
    }

    public async Task<IReadOnlyList<InstalledAppEntry>> GetInstalledAppsAsync(bool forceReload = false, CancellationToken ct = default)
    {
        // The cache is returned as is unless forceReload is set; a failed query or parse leaves it
        // unset, so the next call retries.
        if (!forceReload && _installedCache is not null)
            return _installedCache;

        // Registry Uninstall entries and the user's Store (Appx) packages form one list. ConvertTo-Json
        // emits a bare object instead of an array when the pipeline yields exactly one item, so the
        // result is parsed for both shapes below.
        var (ok, json) = await PowerShellRunner.RunAsync("& { Get-ItemProperty HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\* , HKLM:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\* | Select-Object DisplayName, Publisher, DisplayVersion, InstallDate, UninstallString, QuietUninstallString, PSChildName; Get-AppxPackage | Select-Object @{n='DisplayName';e={$_.Name}}, Publisher, @{n='DisplayVersion';e={$_.Version}}, @{n='PSChildName';e={$_.PackageFullName}}, @{n='IsStoreApp';e={$true}} } | Sort-Object DisplayName | ConvertTo-Json -Depth 4 -Compress", lineProgress: null, ct: ct).ConfigureAwait(false);
        if (!ok || string.IsNullOrWhiteSpace(json))
            return Array.Empty<InstalledAppEntry>();

        try
        {
            using var doc = JsonDocument.Parse(json);
            var entries = new List<InstalledAppEntry>();
            // A single installed item arrives as a bare object, which is parsed as one entry; any
            // other root kind leaves the list empty but still caches it.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                foreach (var el in doc.RootElement.EnumerateArray())
                    ParseJsonObject(el, entries);
            else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                ParseJsonObject(doc.RootElement, entries);

            _installedCache = entries;
            return entries;
        }
        catch
        {
            return Array.Empty<InstalledAppEntry>();
        }
    }

    /// <summary>
    /// Protected, failed and commandless entries all count as Failed; the summary text reports them
    /// together as Failed/Skipped.
    /// </summary>
    public async Task<(int Removed, int Failed, string Output)> UninstallInstalledAppsAsync(IEnumerable<InstalledAppEntry> apps, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var removed = 0;
        var failed = 0;
        foreach (var app in apps)
        {
            ct.ThrowIfCancellationRequested();
            // Both the display name and the package name are checked, because entries passed in
            // need not come from the filtered installed list.
            if (IsProtectedAppName(app.Name) || IsProtectedAppName(app.PackageFullName))
            {
                failed++;
                progress?.Report($"[PROTECTED] Skipping system protected package: {app.Name}");
                continue;
            }

            progress?.Report($"[REMOVE] {app.Name}...");
            var success = false;
            
            // A Store entry without a package name falls to the registry path and, lacking
            // uninstall strings, ends as a failure.
            if (app.IsStoreApp && !string.IsNullOrWhiteSpace(app.PackageFullName))
            {
                // Quotes are stripped so the name cannot end the double-quoted -Package argument
                // early.
                var cleanPackageFullName = app.PackageFullName.Replace("\"", "");
                var command = $"Remove-AppxPackage -Package \"{cleanPackageFullName}\"";
                var (storeOk, _) = await PowerShellRunner.RunAsync(command, null, false, ct).ConfigureAwait(false);
                success = storeOk;
            }
            else
            {
                // The quiet uninstall string is preferred when present so the removal runs without
                // prompts.
                var rawUninstall = !string.IsNullOrWhiteSpace(app.QuietUninstallString) ? app.QuietUninstallString : app.UninstallString;
                if (!string.IsNullOrWhiteSpace(rawUninstall))
                {
                    // For example, "C:\Windows\System32\msiexec.exe" /x {ABC} loses its quotes
                    // here, and the regex below strips everything up to and including msiexec.exe,
                    // leaving "/x {ABC}" as the argument list.
                    var cleanUninstall = rawUninstall.Replace("\"", "");
                    // Commands containing msiexec run through Start-Process with -Wait -PassThru
                    // and only the arguments after the msiexec executable, so the installer's exit
                    // code becomes the PowerShell exit code; other commands run with the call
                    // operator, double quotes turned into single quotes, piped so PowerShell waits
                    // for GUI uninstallers, and a missing executable exits 1.
                    var command = rawUninstall.Contains("msiexec", StringComparison.OrdinalIgnoreCase)
                        ? $"$p = Start-Process msiexec.exe -ArgumentList \"{Regex.Replace(cleanUninstall, @"^.*?msiexec(\.exe)?\s*", "", RegexOptions.IgnoreCase)}\" -Wait -PassThru -NoNewWindow; exit $p.ExitCode"
                        : $"try {{ & {rawUninstall.Replace("\"", "'")} | Out-Null }} catch {{ exit 1 }}; exit $LASTEXITCODE";
                    var (nativeOk, _) = await PowerShellRunner.RunAsync(command, null, false, ct).ConfigureAwait(false);
                    success = nativeOk;
                }
            }

            // An entry with neither uninstall string never runs a command and stays unsuccessful
            // here.
            if (success) removed++;
            else failed++;
        }

        _installedCache = null;
        // The installed cache was cleared above, so the removed entries do not reappear from a
        // stale list.
        return (removed, failed, $"Removed: {removed}, Failed/Skipped: {failed}");
    }

    /// <summary>
    /// Matching is by substring, ignoring case, not only at the start, so a name such as
    /// "Microsoft.WindowsStore_22.0" matches "Microsoft.WindowsStore".
    /// </summary>
    private static readonly string[] ProtectedPackagePrefixes = new[]
    {
        "Microsoft.AccountsControl", "Microsoft.AAD.BrokerPlugin", "Microsoft.AccountsControl", "Microsoft.BingNews",
        "Microsoft.BioEnrollment", "Microsoft.CredDialogHost", "Microsoft.DesktopAppInstaller", "Microsoft.GetHelp",
        "Microsoft.Getstarted", "Microsoft.LockApp", "Microsoft.MicrosoftEdge", "Microsoft.MicrosoftEdgeDevToolsClient",
        "Microsoft.NET.Native.Framework", "Microsoft.NET.Native.Runtime", "Microsoft.PPIProjection", "Microsoft.Services.Store.Engagement",
        "Microsoft.StartExperiencesApp", "Microsoft.StorePurchaseApp", "Microsoft.UI.Xaml", "Microsoft.VCLibs",
        "Microsoft.VCRT", "Microsoft.WindowsCalculator", "Microsoft.WindowsCamera", "Microsoft.WindowsFeedbackHub",
        "Microsoft.WindowsNotepad", "Microsoft.WindowsStore", "Microsoft.WindowsTerminal", "Microsoft.Xbox.TCUI",
        "Microsoft.XboxGameCallableUI", "Microsoft.YourPhone", "MicrosoftWindows.Client.CBS", "NcsiUwpApp"
    };

    private static bool IsProtectedAppName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Null or empty names are never protected.
        return ProtectedPackagePrefixes.Any(prefix => name.Contains(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Skips entries with a blank display name or a protected display or package name, so such
    /// items never reach callers.
    /// </summary>
    private static void ParseJsonObject(JsonElement el, List<InstalledAppEntry> entries)
    {
        var name = GetString(el, "DisplayName");
        var systemCompName = GetString(el, "PSChildName");
        
        if (string.IsNullOrWhiteSpace(name) || IsProtectedAppName(name) || IsProtectedAppName(systemCompName)) return;

        var entry = new InstalledAppEntry
        {
            Id = GetString(el, "PSChildName"),
            Name = name,
            Publisher = GetString(el, "Publisher") is { Length: > 0 } p ? p : "Unknown Publisher",
            Version = GetString(el, "DisplayVersion"),
            InstallDate = GetString(el, "InstallDate"),
            UninstallString = GetString(el, "UninstallString"),
            QuietUninstallString = GetString(el, "QuietUninstallString"),
            IsStoreApp = el.TryGetProperty("IsStoreApp", out var storeEl) && storeEl.ValueKind == JsonValueKind.True,
            PackageFullName = systemCompName
        };

        entries.Add(entry);
    }

    /// <summary>
    /// Returns an empty string when the property is missing, null, or not a JSON string, such as a
    /// number.
    /// </summary>
    private static string GetString(JsonElement el, string name) => el.TryGetProperty(name, out var val) && val.ValueKind == JsonValueKind.String ? val.GetString() ?? string.Empty : string.Empty;
}
