/*
 * Loads an app catalog once from the management service and keeps the full list in _all, while
 * FilteredApps holds the subset the UI shows. That subset is rebuilt whenever the search text,
 * category or source changes. The source index chooses between each item's Id and ChocolateyId,
 * and it also drives a readiness badge for the package manager. Install and uninstall act only on
 * selected items, stream progress text into TerminalLog, and then clear the selections.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

/// <summary>
/// ViewModel for the App Installer catalog (Winget/Chocolatey).
/// </summary>
public partial class AppInstallerViewModel : ObservableObject
{
    private readonly IAppManagementService _apps;
    private readonly StringBuilder _logBuilder = new();
    private List<CatalogAppItem> _all = new();

    public ObservableCollection<string> Categories { get; } = new();
    public ObservableCollection<CatalogAppItem> FilteredApps { get; } = new();

    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private string _selectedCategory = "all";
    [ObservableProperty] private int _selectedSourceIndex; // 0=Winget, 1=Chocolatey
    [ObservableProperty] private string _packageManagerBadge = "Checking...";
    [ObservableProperty] private string _terminalLog = string.Empty;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private bool _isBusy;

    public AppInstallerViewModel(IAppManagementService apps)
    {
        _apps = apps;
    }

    public string CurrentSource => SelectedSourceIndex == 1 ? "Chocolatey" : "Winget";

    [RelayCommand]
    public async Task InitializeAsync()
    {
        // The catalog and categories are built only on the first call, and later calls just
        // refresh the badge. If the service returns an empty catalog, the next call loads it
        // again.
        if (_all.Count == 0)
        {
            var raw = await _apps.LoadCatalogAsync();
            _all = raw.ToList();
            Categories.Clear();
            // "all" is the value that ApplyFilter treats as no category filter, so it always comes
            // first. Real categories follow, with blanks dropped and case-insensitive duplicates
            // removed.
            Categories.Add("all");
            foreach (var c in _all.Select(a => a.Category).Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
            {
                Categories.Add(c);
            }
            ApplyFilter();
        }
        await CheckPackageManagerAsync();
    }

    [RelayCommand]
    private void SelectCategory(string category)
    {
        SelectedCategory = category;
    }

    partial void OnSearchQueryChanged(string value) => ApplyFilter();
    partial void OnSelectedCategoryChanged(string value) => ApplyFilter();
    partial void OnSelectedSourceIndexChanged(int value)
    {
        // Every selection is cleared because ids differ between sources. The badge check is
        // started without being awaited.
        foreach (var a in _all) a.IsSelected = false;
        UpdateSelectedCount();
        _ = CheckPackageManagerAsync();
        ApplyFilter();
    }

    public void UpdateSelectedCount()
    {
        // Nothing here observes IsSelected, so code that toggles an item must call this method to
        // keep SelectedCount current.
        SelectedCount = _all.Count(a => a.IsSelected);
    }

    [RelayCommand]
    private async Task CheckPackageManagerAsync()
    {
        // The source is captured before the await so the result can be compared against whatever
        // source is current once the check finishes.
        var source = CurrentSource;
        var installed = await _apps.IsPackageManagerInstalledAsync(source);
        // A check that finishes after a source switch leaves the badge to the new source's check.
        if (source == CurrentSource) PackageManagerBadge = $"{source}: {(installed ? "Ready" : "Not Installed")}";
    }

    [RelayCommand]
    private async Task InstallPackageManagerAsync()
    {
        IsBusy = true;
        // Progress<string> runs AppendLog on the context captured when it is constructed.
        var progress = new Progress<string>(AppendLog);
        try
        {
            await _apps.InstallPackageManagerAsync(CurrentSource, progress);
            await CheckPackageManagerAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task InstallSelectedAsync() => RunBatchAsync("install");

    [RelayCommand]
    private Task UninstallSelectedAsync() => RunBatchAsync("uninstall");

    private async Task RunBatchAsync(string action)
    {
        // Selected items with a blank id for the current source are skipped silently. For example,
        // three selected items where one lacks a ChocolateyId send two ids to Chocolatey.
        var ids = _all.Where(a => a.IsSelected)
                      .Select(a => CurrentSource == "Chocolatey" ? a.ChocolateyId : a.Id)
                      .Where(id => !string.IsNullOrWhiteSpace(id))
                      .ToList();

        if (ids.Count == 0)
        {
            AppendLog("Select at least one application first.");
            return;
        }

        IsBusy = true;
        var progress = new Progress<string>(AppendLog);
        try
        {
            await _apps.RunCatalogBatchAsync(action, ids, CurrentSource, progress);
            // Selections are cleared only when the batch succeeds. If the service throws, the
            // finally block still resets IsBusy and the selections stay.
            foreach (var a in _all) a.IsSelected = false;
            UpdateSelectedCount();
            ApplyFilter();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ClearLog()
    {
        _logBuilder.Clear();
        TerminalLog = string.Empty;
    }

    private void AppendLog(string line)
    {
        _logBuilder.AppendLine(line);
        // The whole accumulated text is reassigned on each line so that the bound property raises
        // a change.
        TerminalLog = _logBuilder.ToString();
    }

    private void ApplyFilter()
    {
        FilteredApps.Clear();
        var q = SearchQuery.Trim();
        var filtered = _all.Where(a =>
        {
            // In Chocolatey mode, items without a ChocolateyId are hidden. Search still matches
            // Name or Id, and a query that is blank after trimming matches every item.
            if (SelectedSourceIndex == 1 && string.IsNullOrWhiteSpace(a.ChocolateyId)) return false;
            if (SelectedCategory != "all" && !a.Category.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.IsNullOrEmpty(q) && !a.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !a.Id.Contains(q, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        });
        foreach (var a in filtered) FilteredApps.Add(a);
    }
}
