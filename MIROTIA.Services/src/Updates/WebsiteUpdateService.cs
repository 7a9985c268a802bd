/*
 * Checks an HTTPS JSON manifest for a newer version, downloads the installer into a temp folder,
 * and launches it. CheckForUpdateAsync fetches the manifest and hands it to EvaluateManifest
 * together with the running version from GetCurrentVersion. DownloadUpdateAsync then returns an
 * installer path, which is passed to LaunchInstallerAndPrepareRestart. Version comparisons all go
 * through ParseVersion. The msi restart script is written into the same temp folder that the
 * download creates.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.Services.Updates;

public sealed class WebsiteUpdateService : IUpdateService
{
    /// <summary>
    /// Property names are matched case-insensitively, so manifest keys bind whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One shared client with a 12 second timeout serves manifest fetches. Downloads build their
    /// own client with a longer timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    static WebsiteUpdateService()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("MIROTIA-Updater-12");
    }

    public string GetCurrentVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        if (version is null)
            return "0.0.0";
        // Build is -1 when the assembly version has only two parts, so it is clamped to 0. For
        // example, 3.1 becomes "3.1.0". Revision is dropped.
        return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    /// <summary>
    /// The manifest's Mandatory flag counts only when the latest version is newer, while a minimum
    /// above current always forces it. For example, current 1.2.0 with latest 1.3.0 (not mandatory)
    /// and minimum 1.2.5 gives available and mandatory.
    /// </summary>
    public UpdateCheckResult EvaluateManifest(UpdateManifest manifest, string currentVersion)
    {
        var latestGreater = Compare(manifest.LatestVersion, currentVersion) > 0;
        var minGreater = Compare(manifest.MinimumRequiredVersion, currentVersion) > 0;
        var mandatory = (latestGreater && manifest.Mandatory) || minGreater;
        return new UpdateCheckResult
        {
            IsUpdateAvailable = latestGreater || minGreater,
            IsMandatory = mandatory,
            CurrentVersion = currentVersion,
            LatestVersion = manifest.LatestVersion,
            DownloadUrl = manifest.DownloadUrl,
            WebsiteUrl = manifest.WebsiteUrl,
            Sha256 = manifest.Sha256,
            ReleaseNotesEn = manifest.ReleaseNotesEn,
            ReleaseNotesAr = manifest.ReleaseNotesAr
        };
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(string manifestUrl, CancellationToken ct = default)
    {
        var current = GetCurrentVersion();
        // Empty URLs, the placeholder marker, relative URLs and non-HTTPS URLs fail before any
        // network call.
        if (string.IsNullOrWhiteSpace(manifestUrl) || manifestUrl.Contains("PENDING_DEPLOY", StringComparison.OrdinalIgnoreCase)
            || !Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifestUri) || manifestUri.Scheme != Uri.UriSchemeHttps)
            return new UpdateCheckResult { CurrentVersion = current, LatestVersion = current, CheckFailed = true, ErrorMessage = "Update server is not configured." };
        try
        {
            // A Unix-seconds query parameter makes each request URL differ. It is joined with "&"
            // when a query already exists.
            var separator = manifestUrl.Contains('?') ? "&" : "?";
            var fetchUrl = $"{manifestUrl}{separator}t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            var json = await Http.GetStringAsync(fetchUrl, ct);
            var m = JsonSerializer.Deserialize<UpdateManifest>(json, Json);
            // A manifest without LatestVersion is treated as invalid rather than evaluated.
            if (m is null || string.IsNullOrWhiteSpace(m.LatestVersion))
                return new UpdateCheckResult { CurrentVersion = current, LatestVersion = current, CheckFailed = true, ErrorMessage = "Invalid update manifest." };
            return EvaluateManifest(m, current);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes a failed result, so this method does
            // not throw.
            return new UpdateCheckResult { CurrentVersion = current, LatestVersion = current, CheckFailed = true, ErrorMessage = ex.Message };
        }
    }

    public async Task<(bool Success, string? InstallerPath, string Message)> DownloadUpdateAsync(
        string downloadUrl,
        string? expectedSha256 = null,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Only absolute HTTPS package URLs are accepted.
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var packageUri) || packageUri.Scheme != Uri.UriSchemeHttps)
            return (false, string.Empty, "The update package URL is not secure.");

        var dir = Path.Combine(Path.GetTempPath(), "MIROTIA-12-Update");
        Directory.CreateDirectory(dir);
        var fileName = Path.GetFileName(packageUri.LocalPath);
        // The extension decides how the installer is launched later, so anything other than .exe
        // or .msi falls back to a default .exe name.
        if (string.IsNullOrWhiteSpace(fileName) || (!fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !fileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
            fileName = "MIROTIA-12-Setup.exe";
        var tmp = Path.Combine(dir, fileName);
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MIROTIA-Updater-12");
            // ResponseHeadersRead lets the body be streamed to disk instead of buffered whole in
            // memory.
            using var resp = await client.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength;
            await using var stream = await resp.Content.ReadAsStreamAsync(ct);
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long read = 0;
                int n;
                while ((n = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, n), ct);
                    read += n;
                    // Percent is computed only when Content-Length is known and positive,
                    // otherwise it is 0. For example, 40960 of 81920 bytes reports 50.
                    var percent = total is > 0 ? Math.Clamp(read * 100.0 / total.Value, 0, 100) : 0;
                    progress?.Report(new UpdateDownloadProgress(read, total, percent));
                }
            }

            var info = new FileInfo(tmp);
            // Files under 1024 bytes are rejected.
            if (!info.Exists || info.Length < 1024)
                return (false, string.Empty, "Downloaded file was too small.");

            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                string hash;
                await using (var hashStream = File.OpenRead(tmp))
                    hash = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, ct));
                // ToHexString yields uppercase hex, so the comparison ignores case and trims the
                // expected value. The file is deleted on mismatch.
                if (!hash.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmp);
                    return (false, string.Empty, "Update package hash verification failed.");
                }
            }
            return (true, tmp, string.Empty);
        }
        catch (Exception ex)
        {
            // Failures return an empty path, never null.
            return (false, string.Empty, ex.Message);
        }
    }

    public bool LaunchInstallerAndPrepareRestart(string installerPath)
    {
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
            return false;
        try
        {
            if (installerPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // The .exe path only starts the installer with quiet flags and returns true. No
                // restart is scheduled here.
                Process.Start(new ProcessStartInfo(installerPath, "/quiet /norestart") { UseShellExecute = true });
                return true;
            }
            if (installerPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                // For .msi, a PowerShell script waits up to 90 seconds for this process to exit,
                // then runs msiexec silently. It then polls up to 15 times, 2 seconds apart, for
                // the executable and starts it again.
                var appDir = AppContext.BaseDirectory.TrimEnd('\\');
                var currentExe = Environment.ProcessPath ?? Path.Combine(appDir, "MIROTIA-Core.exe");
                var pid = Environment.ProcessId;
                var scriptPath = Path.Combine(Path.GetTempPath(), "MIROTIA-12-Update", "update.ps1");
                // Single quotes are doubled because the paths sit inside PowerShell single-quoted
                // literals.
                var script = $@"
$ErrorActionPreference = 'Stop'
try {{
    Wait-Process -Id {pid} -Timeout 90 -ErrorAction SilentlyContinue
}} catch {{}}
Start-Sleep -Seconds 2
Start-Process msiexec.exe -ArgumentList '/i ""{installerPath.Replace("'", "''")}"" /qn /norestart' -Wait
Set-Location '{appDir.Replace("'", "''")}'
for ($i = 0; $i -lt 15; $i++) {{
    if (Test-Path '{currentExe.Replace("'", "''")}') {{ break }}
    Start-Sleep -Seconds 2
}}
Start-Process '{currentExe.Replace("'", "''")}'
";
                // If the temp folder is missing, this throws and the catch returns false.
                File.WriteAllText(scriptPath, script);
                Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return true;
            }
            // Any other extension is not launched.
            return false;
        }
        catch { return false; }
    }

    private static int Compare(string? a, string? b)
    {
        var x = ParseVersion(a); var y = ParseVersion(b);
        // Both sides are normalised by ParseVersion, so "v2.0" equals "2.0.0".
        return x.CompareTo(y);
    }

    private static Version ParseVersion(string? v)
    {
        // A leading v is stripped and any suffix after a dash is cut, so "v1.4.2-beta" parses as
        // 1.4.2. Null becomes 0.0.0, but unparseable text becomes 1.0.0.
        var t = (v ?? "0.0.0").Trim().TrimStart('v', 'V');
        var dash = t.IndexOf('-');
        if (dash >= 0) t = t[..dash];
        if (!Version.TryParse(t, out var pv)) return new Version(1, 0, 0);
        // Missing parts, reported as -1, become 0 and revision is dropped, keeping comparisons to
        // three parts.
        return new Version(pv.Major, Math.Max(0, pv.Minor), Math.Max(0, pv.Build));
    }
}
