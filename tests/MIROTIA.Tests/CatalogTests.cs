using MIROTIA.Services.Apps;
using MIROTIA.Services.Common;
using MIROTIA.Services.Tweaks;

namespace MIROTIA.Tests;

/// <summary>
/// Tests in the same xUnit collection run one after another, not in parallel.
/// </summary>
[Collection("Sandbox")]
public class CatalogTests
{
    // TweaksViewModel's recommended preset.
    private static readonly string[] PresetIds =
    [
        "disable-telemetry", "revert-context-menu", "hide-taskview-and-widgets", "set-win32-priority-separation",
        "disable-copilot", "enable-end-task-right-click", "disable-location-tracking", "disable-lockscreen-tips",
        "optimize-network-settings", "set-services-to-manual", "wpbt"
    ];

    [Fact]
    public async Task TweaksCatalogLoadsAndAnAppliedStateComesBack()
    {
        using var dir = new TempDir();
        var service = new TweaksService(statesPath: dir.File("tweak-states.json"));

        var tweaks = await service.LoadTweaksAsync();
        // The catalog must hold exactly the preset ids. Both sides are sorted, so catalog order
        // does not matter.
        Assert.Equal(PresetIds.Order(), tweaks.Select(t => t.Id).Order());
        Assert.All(tweaks, t => Assert.True(t.Title.Length > 0 && t.Description.Length > 0 && t.Categories.Count > 0
            && t.ApplyScript.Length > 0 && t.UnapplyScript.Length > 0, t.Id));
        // A fresh states file means nothing is applied.
        Assert.DoesNotContain(tweaks, t => t.IsApplied);

        tweaks.Single(t => t.Id == "wpbt").IsApplied = true;
        await service.SaveStatesAsync(tweaks);

        // A second service over the same file proves the applied state was written to disk.
        var reloaded = await new TweaksService(statesPath: dir.File("tweak-states.json")).LoadTweaksAsync();
        Assert.Equal(["wpbt"], reloaded.Where(t => t.IsApplied).Select(t => t.Id));
    }

    [Fact]
    public async Task AppCatalogLoadsSortedWithItsCategories()
    {
        var catalog = await new AppManagementService().LoadCatalogAsync();

        // The catalog needs at least 5 apps, sorted by name case-insensitively, in at least 3
        // categories.
        Assert.True(catalog.Count >= 5);
        Assert.Equal(catalog.Select(a => a.Name).Order(StringComparer.OrdinalIgnoreCase), catalog.Select(a => a.Name));
        Assert.True(catalog.Select(a => a.Category).Distinct().Count() >= 3);
        // Batch installs skip ids that are not safe, so every catalog id must pass.
        Assert.All(catalog, a => Assert.True(PowerShellRunner.IsSafePackageId(a.Id) && a.ChocolateyId.Length > 0, a.Id));
    }
}
