using System.Text.RegularExpressions;
using MIROTIA.Core.Models;
using MIROTIA.Infrastructure.Security;
using MIROTIA.Services.Apps;
using MIROTIA.Services.Common;
using MIROTIA.Services.Licensing;
using MIROTIA.Services.Startup;
using MIROTIA.Services.Storage;
using MIROTIA.Services.SystemTools;
using MIROTIA.Services.Updates;

namespace MIROTIA.Tests;

public class ServiceRuleTests
{
    [Fact]
    public async Task LargeFileAnalysisKeepsTheBiggestFilesOverTheThreshold()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("sub"));
        // SetLength gives each file its size, and one file sits in a subfolder that must also be
        // searched.
        foreach (var (name, size) in new[] { ("small.bin", 100), ("a.iso", 3000), ("sub/b.iso", 5000), ("c.iso", 4000) })
        {
            using var fs = File.Create(dir.File(name));
            fs.SetLength(size);
        }
        var storage = new StorageService();

        // Three files pass the 1000-byte minimum, and maxResults keeps the two largest, biggest
        // first.
        var found = await storage.FindLargeFilesAsync(dir.Path, minSizeBytes: 1000, maxResults: 2);

        Assert.Equal(["b.iso", "c.iso"], found.Select(f => f.FileName));
        // The extension keeps its dot and is upper-cased.
        Assert.Equal(".ISO", found[0].Extension);
        // A missing folder gives an empty result, not an exception.
        Assert.Empty(await storage.FindLargeFilesAsync(dir.File("no-such-folder")));
    }

    [Fact]
    public void ManifestEvaluationFollowsLatestMandatoryAndMinimumVersions()
    {
        var updater = new WebsiteUpdateService();

        // Newer alone is optional, a 'v' prefix is accepted, a minimum above current forces the
        // update, and equal versions give nothing even when flagged mandatory.
        var newer = updater.EvaluateManifest(new UpdateManifest { LatestVersion = "1.3.0" }, "1.2.0");
        Assert.True(newer.IsUpdateAvailable);
        Assert.False(newer.IsMandatory);
        Assert.True(updater.EvaluateManifest(new UpdateManifest { LatestVersion = "v1.3.0", Mandatory = true }, "1.2.0").IsMandatory);
        var minimum = updater.EvaluateManifest(new UpdateManifest { LatestVersion = "1.2.0", MinimumRequiredVersion = "1.2.5" }, "1.2.0");
        Assert.True(minimum.IsUpdateAvailable && minimum.IsMandatory);
        var equal = updater.EvaluateManifest(new UpdateManifest { LatestVersion = "1.2.0", Mandatory = true }, "1.2.0");
        Assert.False(equal.IsUpdateAvailable || equal.IsMandatory);
    }

    [Fact]
    public async Task UpdateCheckRefusesPlainHttpAndUndeployedAddresses()
    {
        var updater = new WebsiteUpdateService();
        // Plain http and the default settings address are both refused before any request.
        foreach (var url in new[] { "http://127.0.0.1:9/version.json", new MirotiaSettings().UpdateManifestUrl })
        {
            var result = await updater.CheckForUpdateAsync(url);
            Assert.True(result.CheckFailed);
            Assert.Equal("Update server is not configured.", result.ErrorMessage);
        }
    }

    [Fact]
    public async Task UnsafeIdsAndProtectedAppsFailWithoutRunningAnything()
    {
        var apps = new AppManagementService();
        var log = new List<string>();
        var progress = new SyncProgress<string>(log.Add);

        // ';' makes the id unsafe and the batch returns false.
        Assert.False(await apps.RunCatalogBatchAsync("install", ["Bad;Id"], "winget", progress));
        var (removed, failed, _) = await apps.UninstallInstalledAppsAsync(
            [new InstalledAppEntry { Name = "Store", PackageFullName = "Microsoft.WindowsStore_22401.1400.6.0_x64" }], progress);

        Assert.Equal((0, 1), (removed, failed));
        Assert.Equal(["Skipping unsafe App Id: Bad;Id", "[PROTECTED] Skipping system protected package: Store"], log);
    }

    [Fact]
    public async Task StartupEntriesOutsideTheUserRunKeyAreNotToggled()
    {
        var startup = new StartupService();
        var fixedEntry = new StartupAppEntry { Name = "Locked", Location = @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", CanToggle = false, IsEnabled = true };
        var machineEntry = new StartupAppEntry { Name = "Machine", Location = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", CanToggle = true, IsEnabled = true };

        // An entry with CanToggle false and an HKLM entry are both refused, and neither IsEnabled
        // changes.
        Assert.False(await startup.SetStartupEnabledAsync(fixedEntry, false));
        Assert.False(await startup.SetStartupEnabledAsync(machineEntry, false));
        Assert.True(fixedEntry.IsEnabled && machineEntry.IsEnabled);
    }

    [Fact]
    public async Task RestoreRefusesSequenceNumbersBelowOneBeforeAnyScript()
    {
        // Zero is refused by the service's own check, so the message never mentions powershell.
        var (ok, message) = await new SystemToolsService().RestoreToPointAsync(0);

        Assert.False(ok);
        Assert.DoesNotContain("powershell", message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task PowerShellRunnerRefusesEmptyScriptsAndUnsafePackageIds()
    {
        // A whitespace-only script is refused.
        Assert.Equal((false, "No PowerShell script was provided."), await PowerShellRunner.RunAsync("  "));
        // Dots, underscores, plus and dash pass; empty, space, ';', '&&' and quotes do not.
        Assert.True(PowerShellRunner.IsSafePackageId("Mozilla.Firefox_x64+1-2"));
        Assert.All(new[] { "", "a b", "x;calc", "id&&evil", "\"q\"" }, id => Assert.False(PowerShellRunner.IsSafePackageId(id)));
    }

    [Fact]
    public void DeletionIsAllowedOnlyStrictlyInsideAllowedRootsAndNeverInProtectedOnes()
    {
        using var dir = new TempDir();
        var root = dir.File("cache");
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        // Only paths strictly under a root pass. The root itself, a sibling sharing its prefix,
        // Downloads under an allowed root and the filesystem root are all refused.
        Assert.True(PathSafetyValidator.IsSafeForAutomaticTempDeletion(Path.Combine(root, "a.tmp"), [root]));
        Assert.False(PathSafetyValidator.IsSafeForAutomaticTempDeletion(root, [root]));
        Assert.False(PathSafetyValidator.IsSafeForAutomaticTempDeletion(root + "Old/a.tmp", [root]));
        Assert.False(PathSafetyValidator.IsSafeForAutomaticTempDeletion(Path.Combine(downloads, "a.tmp"), [Path.GetDirectoryName(downloads)!]));
        Assert.False(PathSafetyValidator.IsSafeForAutomaticTempDeletion("/", ["/"]));
    }

    [Fact]
    public void HardwareIdIsSixUpperCaseHexBlocksAndStable()
    {
        var id = HardwareIdProvider.ComputeHardwareId();

        // The id is six upper-case hex blocks of four, and a second call gives the same value.
        Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$"), id);
        Assert.Equal(id, HardwareIdProvider.ComputeHardwareId());
    }
}
