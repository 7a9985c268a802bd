/*
 * Backs an installed-app list. All apps from the app management service go into a private master
 * list, and a filtered copy is projected into FilteredApps whenever the search text or filter
 * index changes. Selection counting and the selected-app list read the master list, so apps hidden
 * by the filter still count. Uninstalling streams progress into StatusText and then forces a
 * reload.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class DebloatViewModel : ObservableObject
{
    private readonly IAppManagementService _apps;
    private List<InstalledAppEntry> _all = new();

    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private int _filterIndex;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private bool _isLoading;

    public ObservableCollection<InstalledAppEntry> FilteredApps { get; } = new();

    public DebloatViewModel(IAppManagementService apps)
    {
        _apps = apps;
    }

    [RelayCommand]
    public async Task RefreshAsync() => await LoadInternalAsync(forceReload: true);

    public async Task EnsureLoadedAsync()
    {
        // An empty result also counts as not loaded, so a scan that found no apps runs again on
        // the next call.
        if (_all.Count == 0) await LoadInternalAsync(forceReload: false);
    }

    private async Task LoadInternalAsync(bool forceReload)
    {
        // A load already in progress makes this call return at once without waiting for it.
        if (IsLoading) return;

        IsLoading = true;
        StatusText = "Scanning installed applications...";

        try
        {
            // If the service throws, the exception propagates, the finally block clears loading,
            // and StatusText keeps the scanning message.
            var items = await _apps.GetInstalledAppsAsync(forceReload);
            _all = items.ToList();
            ApplyFilter();
            UpdateSelectedCount();
            StatusText = $"{_all.Count} applications detected ({_all.Count(x => x.IsStoreApp)} Store, {_all.Count(x => !x.IsStoreApp)} Desktop)";
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSearchQueryChanged(string value) => ApplyFilter();
    partial void OnFilterIndexChanged(int value) => ApplyFilter();

    public void UpdateSelectedCount()
    {
        // Counts over all apps, not only the filtered view. Nothing here watches IsSelected, so
        // the count changes only when this method runs.
        SelectedCount = _all.Count(a => a.IsSelected);
    }

    public IReadOnlyList<InstalledAppEntry> GetSelectedApps()
        => _all.Where(a => a.IsSelected).ToList();

    public async Task UninstallSelectedConfirmedAsync()
    {
        var selected = GetSelectedApps();
        if (selected.Count == 0) return;

        IsLoading = true;
        // Progress<T> posts each report to the context it was created on, so service messages
        // update StatusText there.
        var progress = new Progress<string>(msg => StatusText = msg);

        try
        {
            var (_, _, summary) = await _apps.UninstallInstalledAppsAsync(selected, progress);
            // IsLoading is cleared first, or the reload's own guard would drop it; the summary is
            // set after the reload so its count text does not replace it.
            IsLoading = false;
            await LoadInternalAsync(forceReload: true);
            StatusText = summary;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyFilter()
    {
        FilteredApps.Clear();
        var q = SearchQuery.Trim();

        // FilterIndex 1 keeps only desktop apps, 2 keeps only Store apps, and any other value
        // keeps both. The trimmed query matches name or publisher case-insensitively, and an empty
        // query matches everything.
        var filtered = _all.Where(a =>
            (FilterIndex != 1 || !a.IsStoreApp) &&
            (FilterIndex != 2 || a.IsStoreApp) &&
            (string.IsNullOrEmpty(q) ||
             a.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             a.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase)));

        foreach (var item in filtered)
            FilteredApps.Add(item);
    }
}
