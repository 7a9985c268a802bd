using MIROTIA.Core.Enums;
using MIROTIA.Core.Models;
using MIROTIA.Infrastructure.Repositories;

namespace MIROTIA.Tests;

public class SettingsTests
{
    [Fact]
    public async Task SavedSettingsLoadInANewServiceAndRaiseSettingsChanged()
    {
        using var dir = new TempDir();
        var path = dir.File("settings.json");
        var first = new JsonSettingsService(path);
        MirotiaSettings? raised = null;
        first.SettingsChanged += (_, s) => raised = s;
        var saved = new MirotiaSettings { Language = AppLanguage.Arabic, Theme = AppThemeMode.Light, FloatingMonitorIntervalMs = 2000, CloseToTray = true, LicenseServerUrl = "http://127.0.0.1:5055" };

        await first.SaveAsync(saved);
        var second = new JsonSettingsService(path);
        await second.LoadAsync();

        Assert.Same(saved, raised);
        Assert.Equal(AppLanguage.Arabic, second.Current.Language);
        Assert.Equal(AppThemeMode.Light, second.Current.Theme);
        Assert.Equal(2000, second.Current.FloatingMonitorIntervalMs);
        Assert.True(second.Current.CloseToTray);
        Assert.Equal("http://127.0.0.1:5055", second.Current.LicenseServerUrl);
    }

    [Fact]
    public async Task MissingBrokenOrPlaceholderFilesFallBackToDefaults()
    {
        using var dir = new TempDir();
        var defaults = new MirotiaSettings();

        var missing = new JsonSettingsService(dir.File("missing.json"));
        await missing.LoadAsync();
        Assert.Equal(defaults.Theme, missing.Current.Theme);
        Assert.True(File.Exists(dir.File("missing.json")));

        await File.WriteAllTextAsync(dir.File("broken.json"), "{ not json");
        var broken = new JsonSettingsService(dir.File("broken.json"));
        await broken.LoadAsync();
        Assert.Equal(defaults.UpdateManifestUrl, broken.Current.UpdateManifestUrl);
        await new JsonSettingsService(dir.File("check.json")).LoadAsync();
        Assert.Equal(await File.ReadAllTextAsync(dir.File("check.json")), await File.ReadAllTextAsync(dir.File("broken.json")));

        await File.WriteAllTextAsync(dir.File("placeholder.json"), """{ "UpdateManifestUrl": "https://YOUR-USER.github.io/version.json", "FloatingMonitorIntervalMs": 5000 }""");
        var placeholder = new JsonSettingsService(dir.File("placeholder.json"));
        await placeholder.LoadAsync();
        Assert.Equal(defaults.UpdateManifestUrl, placeholder.Current.UpdateManifestUrl);
        Assert.Equal(5000, placeholder.Current.FloatingMonitorIntervalMs);
    }
}
