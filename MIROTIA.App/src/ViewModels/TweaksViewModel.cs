/*
 * Keeps the full tweak list from ITweaksService in _all and exposes a filtered view of it for the
 * tab. RefreshAsync reloads the list, rebuilds Categories and filters it, and later edits to
 * SearchQuery or SelectedCategory re-run ApplyFilter through the generated change hooks.
 * ToggleTweakAsync and ApplyRecommendedPresetAsync call the service, mark a tweak applied only on
 * success, and then save the states of the whole list. Until RefreshAsync has run, _all is empty,
 * so the preset and the filter find nothing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

/// <summary>ViewModel for the Software Tweaks tab — search, filter, and bulk apply.</summary>
public partial class TweaksViewModel : ObservableObject
{
    private readonly ITweaksService _tweaks;
    /// <summary>
    /// Replaced on each refresh. FilteredTweaks holds these same objects, so IsApplied and IsBusy
    /// changes show in both.
    /// </summary>
    private List<TweakItem> _all = new();

    /// <summary>Built-in tweak IDs for the "Standard" recommended preset.</summary>
    private static readonly string[] RecommendedPresetIds =
    {
        "disable-telemetry",
        "revert-context-menu",
        "hide-taskview-and-widgets",
        "set-win32-priority-separation",
        "disable-copilot",
        "enable-end-task-right-click",
        "disable-location-tracking",
        "disable-lockscreen-tips",
        "optimize-network-settings",
        "set-services-to-manual",
        "wpbt",
    };

    public ObservableCollection<string> Categories { get; } = new();
    public ObservableCollection<TweakItem> FilteredTweaks { get; } = new();

    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private string _selectedCategory = "All";
    [ObservableProperty] private string _countText = "0 tweaks";
    [ObservableProperty] private string _statusFeedback = string.Empty;
    [ObservableProperty] private bool _isLoading;

    public TweaksViewModel(ITweaksService tweaks)
    {
        _tweaks = tweaks;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Stops overlapping refreshes. The preset run also sets IsLoading, so a refresh requested
        // during it returns at once.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            var loaded = await _tweaks.LoadTweaksAsync();
            _all = loaded.ToList();

            Categories.Clear();
            Categories.Add("All");
            // Categories that differ only in case collapse to the first spelling seen, so
            // "Privacy" and "privacy" give one entry.
            foreach (var cat in _all.SelectMany(t => t.Categories)
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .OrderBy(c => c))
            {
                Categories.Add(cat);
            }

            // Resetting to "All" runs ApplyFilter through the change hook. When the selection
            // stays, the call below is what refreshes the view.
            if (!Categories.Contains(SelectedCategory))
                SelectedCategory = "All";

            ApplyFilter();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void SelectCategory(string category) => SelectedCategory = category;

    /// <summary>Toggles a tweak on or off and refreshes its state.</summary>
    public async Task<(bool Success, string Message)> ToggleTweakAsync(TweakItem tweak, bool enable)
    {
        tweak.IsBusy = true;
        try
        {
            var res = enable
                ? await _tweaks.ApplyTweakAsync(tweak)
                : await _tweaks.UnapplyTweakAsync(tweak);

            if (res.Ok)
            {
                // Set only on success. On failure the item keeps its earlier state and the
                // service's message is shown instead.
                tweak.IsApplied = enable;
                // Saves the whole list, not just this item.
                await _tweaks.SaveStatesAsync(_all);
                StatusFeedback = $"{(enable ? "Applied" : "Reverted")}: {tweak.Title}";
            }
            else
            {
                StatusFeedback = res.Message;
            }

            return res;
        }
        finally
        {
            tweak.IsBusy = false;
        }
    }

    /// <summary>Tweaks that belong to the Standard recommended preset and are not applied yet.</summary>
    public IReadOnlyList<TweakItem> GetPendingRecommendedTweaks()
        => _all.Where(t => RecommendedPresetIds.Contains(t.Id, StringComparer.OrdinalIgnoreCase)
            && !t.IsApplied)
            .ToList();

    /// <summary>Applies Standard preset tweaks (those not already applied). Caller should await after RefreshAsync.</summary>
    public async Task ApplyRecommendedPresetAsync()
    {
        IsLoading = true;
        int ok = 0;
        try
        {
            // The pending list is taken once. Failed tweaks are not counted and stay unapplied, so
            // a later run tries them again.
            foreach (var tw in GetPendingRecommendedTweaks())
            {
                var res = await _tweaks.ApplyTweakAsync(tw);
                if (res.Ok)
                {
                    tw.IsApplied = true;
                    ok++;
                }
            }

            // Runs even when nothing succeeded. If a service call throws, it is skipped, but the
            // finally block still clears IsLoading.
            await _tweaks.SaveStatesAsync(_all);
            ApplyFilter();
            StatusFeedback = $"Applied {ok} recommended tweaks.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyFilter()
    {
        FilteredTweaks.Clear();
        var q = SearchQuery.Trim();
        // The query is trimmed, so " net " matches the Id "optimize-network-settings". Category
        // and text tests ignore case.
        foreach (var t in _all.Where(t =>
                     (SelectedCategory == "All" || t.Categories.Contains(SelectedCategory, StringComparer.OrdinalIgnoreCase))
                     && (string.IsNullOrEmpty(q)
                         || t.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || t.Description.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || t.Id.Contains(q, StringComparison.OrdinalIgnoreCase))))
        {
            FilteredTweaks.Add(t);
        }

        // Shows shown over total, for example "3 / 40". This replaces the initial "0 tweaks" text.
        CountText = $"{FilteredTweaks.Count} / {_all.Count}";
    }

    partial void OnSearchQueryChanged(string value) => ApplyFilter();
    partial void OnSelectedCategoryChanged(string value) => ApplyFilter();
}
