/*
 * Keeps every startup entry the service reports and shows a filtered, sorted view of them in
 * Items. RefreshAsync reloads the full list, rebuilds the view and reports total and enabled
 * counts. Changes to the search text, filter index or sort index each rebuild the view through
 * generated change hooks. ToggleEntryAsync asks the service to switch one entry, reloads, then
 * reports the outcome.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class StartupViewModel : ObservableObject
{
    private readonly IStartupService _startup;
    /// <summary>
    /// Holds the unfiltered list that ApplyFilter rebuilds Items from, so narrowing the view never
    /// drops entries.
    /// </summary>
    private List<StartupAppEntry> _all = [];

    public ObservableCollection<StartupAppEntry> Items { get; } = [];

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private int _filterIndex;

    [ObservableProperty]
    private int _sortIndex;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public StartupViewModel(IStartupService startup)
    {
        _startup = startup;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            var items = await _startup.GetStartupAppsAsync();
            // ToList stores a new list, so counting and repeated filtering do not enumerate the
            // service result again.
            _all = items.ToList();
            ApplyFilter();
            StatusMessage = $"{_all.Count} startup entries found ({_all.Count(x => x.IsEnabled)} enabled)";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task ToggleEntryAsync(StartupAppEntry entry, bool targetEnabled)
    {
        bool ok = await _startup.SetStartupEnabledAsync(entry, targetEnabled);
        // Reloading after every toggle, successful or not, makes the list show the state the
        // service reports; the toggle's message is set afterwards so the count text does not
        // replace it.
        await RefreshAsync();
        // A false result always gets the same elevation message, whatever the service's actual
        // reason was.
        StatusMessage = ok
            ? $"{entry.Name} {(targetEnabled ? "enabled" : "disabled")}."
            : $"Cannot toggle {entry.Name} (system-wide HKLM or shortcut requires manual elevation).";
    }

    /// <summary>
    /// The toolkit calls these hooks after each change, so typing a query or changing a selector
    /// refilters at once.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => ApplyFilter();

    partial void OnFilterIndexChanged(int value) => ApplyFilter();

    partial void OnSortIndexChanged(int value) => ApplyFilter();

    private void ApplyFilter()
    {
        Items.Clear();
        // Trimming makes a query of only spaces count as empty, so every entry matches.
        string q = SearchQuery.Trim();

        IEnumerable<StartupAppEntry> filtered = _all;
        // FilterIndex 1 keeps enabled entries and 2 keeps disabled ones. Any other value keeps all
        // entries.
        if (FilterIndex == 1)
            filtered = filtered.Where(x => x.IsEnabled);
        else if (FilterIndex == 2)
            filtered = filtered.Where(x => !x.IsEnabled);

        // The query is a case-insensitive substring match on either Name or Publisher, so "upd"
        // matches a name such as "Updater".
        if (!string.IsNullOrEmpty(q))
            filtered = filtered.Where(x => x.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase));

        // SortIndex 1 sorts by Location, then Name. Any other value sorts by Name alone. Both
        // orderings ignore case.
        filtered = SortIndex == 1
            ? filtered.OrderBy(x => x.Location, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            : filtered.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var i in filtered)
            Items.Add(i);
    }
}
