using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class HistoryViewModel : ObservableObject
{
    private readonly IHistoryService _history;

    public ObservableCollection<CleaningHistoryRecord> Records { get; } = [];

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private int _dateFilterIndex; // 0=All,1=Today,2=Last 7 days,3=Last 30 days

    [ObservableProperty]
    private CleaningHistoryRecord? _selectedRecord;

    public HistoryViewModel(IHistoryService history)
    {
        _history = history;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // The date filter runs after this query, so at most 200 records are fetched and the date
        // range can only thin them further.
        var query = SearchQuery;
        var items = await _history.GetCleaningHistoryAsync(query, 200);
        // A refresh whose search text has since changed leaves the list to the newer one.
        if (query != SearchQuery) return;

        // Today starts at local midnight (in UTC, as the records are stored), while the 7 and 30
        // day options subtract days from the current moment, so they cut off at the current time of day.
        var cutoff = DateFilterIndex switch
        {
            1 => DateTime.Today.ToUniversalTime(),
            2 => DateTime.UtcNow.AddDays(-7),
            3 => DateTime.UtcNow.AddDays(-30),
            _ => (DateTime?)null
        };

        // Records is cleared and refilled in place, so bindings keep the same collection instance.
        Records.Clear();
        foreach (var item in items)
        {
            if (cutoff.HasValue && item.TimestampUtc < cutoff.Value)
            {
                continue;
            }

            Records.Add(item);
        }
    }

    /// <summary>
    /// This skips any prompt; the caller must confirm before calling it.
    /// </summary>
    public Task ClearAllConfirmedAsync()
    {
        return ClearAsync();
    }

    [RelayCommand]
    public async Task ClearAsync()
    {
        await _history.ClearHistoryAsync();
        Records.Clear();
    }

    partial void OnSearchQueryChanged(string value)
    {
        // This is fire-and-forget, so quick typing starts overlapping refreshes; only one for the
        // current text refills Records.
        _ = RefreshAsync();
    }

    partial void OnDateFilterIndexChanged(int value)
    {
        _ = RefreshAsync();
    }
}
