using System.Text.Json;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;
using MIROTIA.Services.Common;

namespace MIROTIA.Services.Tweaks;

/// <summary>
/// The tweaks come from the catalog shipped beside the program; which of them are applied is kept
/// with the user data, since the scripts leave nothing the catalog could read back.
/// </summary>
public sealed class TweaksService : ITweaksService
{
    // The catalog's keys are camelCase ("applyScript").
    private static readonly JsonSerializerOptions CatalogOptions = new(JsonSerializerDefaults.Web);

    // Without it PowerShell exits 0 after a failing cmdlet and the tweak would read as applied.
    private const string StopOnError = "$ErrorActionPreference = 'Stop'\n";

    private readonly string _catalogPath;
    private readonly string _statesPath;

    public TweaksService(string? catalogPath = null, string? statesPath = null)
    {
        _catalogPath = catalogPath ?? Path.Combine(AppContext.BaseDirectory, "wwwroot", "tweaks.json");
        _statesPath = statesPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIROTIA", "tweak-states.json");
    }

    public async Task<IReadOnlyList<TweakItem>> LoadTweaksAsync(CancellationToken ct = default)
    {
        List<TweakItem> tweaks;
        try
        {
            await using var catalog = File.OpenRead(_catalogPath);
            tweaks = await JsonSerializer.DeserializeAsync<List<TweakItem>>(catalog, CatalogOptions, ct) ?? [];
        }
        catch
        {
            // A missing or unreadable catalog yields an empty list, as the app catalog does.
            return Array.Empty<TweakItem>();
        }
        try
        {
            // The states file is a list of the applied tweaks' ids.
            await using var states = File.OpenRead(_statesPath);
            var applied = await JsonSerializer.DeserializeAsync<List<string>>(states, cancellationToken: ct) ?? [];
            foreach (var tweak in tweaks)
                tweak.IsApplied = applied.Contains(tweak.Id);
        }
        catch
        {
            // Nothing saved yet: every tweak reads as not applied.
        }
        return tweaks;
    }

    public Task<(bool Ok, string Message)> ApplyTweakAsync(TweakItem tweak, CancellationToken ct = default)
        => PowerShellRunner.RunAsync(StopOnError + tweak.ApplyScript, ct: ct);

    public Task<(bool Ok, string Message)> UnapplyTweakAsync(TweakItem tweak, CancellationToken ct = default)
        => PowerShellRunner.RunAsync(StopOnError + tweak.UnapplyScript, ct: ct);

    public async Task SaveStatesAsync(IEnumerable<TweakItem> tweaks, CancellationToken ct = default)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statesPath)!);
            var applied = tweaks.Where(t => t.IsApplied).Select(t => t.Id).ToList();
            await File.WriteAllTextAsync(_statesPath, JsonSerializer.Serialize(applied), ct);
        }
        catch
        {
            // The scripts have already run; a failed save only leaves the previous states on disk.
        }
    }
}
