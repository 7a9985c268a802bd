/*
 * Lists Windows restore points and creates, restores to or deletes them through the system tools
 * service. Each outcome is reported in StatusMessage, and IsBusy flags work in progress. Creation
 * and deletion refresh the list afterwards; restoring to a point does not.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class RestoreBackupViewModel : ObservableObject
{
    private readonly ISystemToolsService _tools;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _newPointName = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public ObservableCollection<RestorePointEntry> RestorePoints { get; } = new();

    public RestoreBackupViewModel(ISystemToolsService tools)
    {
        _tools = tools;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // The collection is cleared only after the query returns, so the old entries stay
            // visible while it runs.
            var items = await _tools.GetRestorePointsAsync();
            RestorePoints.Clear();
            foreach (var p in items)
                RestorePoints.Add(p);

            // An empty list gets one message covering no points, disabled protection and missing
            // admin rights, because the count alone cannot tell these apart.
            StatusMessage = items.Count > 0
                ? $"{items.Count} Windows Restore Point(s) found."
                : "No restore points found (or System Protection disabled / requires Admin).";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreatePointAsync()
    {
        IsBusy = true;

        try
        {
            // A blank name falls back to a timestamped one, e.g. MirotiaBackup_20240105_1432; two
            // creations in the same minute get the same name.
            var (ok, msg) = await _tools.TryCreateRestorePointAsync(
                string.IsNullOrWhiteSpace(NewPointName) ? $"MirotiaBackup_{DateTime.Now:yyyyMMdd_HHmm}" : NewPointName.Trim());

            StatusMessage = msg;

            // On failure the typed name is kept and the list is left as it was.
            if (ok)
            {
                NewPointName = string.Empty;
                // RefreshAsync clears IsBusy in its own finally, so the flag drops before this
                // method's finally runs.
                await RefreshAsync();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task RestorePointConfirmedAsync(int seq)
    {
        IsBusy = true;
        try
        {
            // The success flag is discarded, and the service's message is shown either way.
            var (_, msg) = await _tools.RestoreToPointAsync(seq);
            StatusMessage = msg;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task DeleteAllConfirmedAsync()
    {
        IsBusy = true;
        try
        {
            var (_, msg) = await _tools.DeleteAllRestorePointsAsync();
            // The list is refreshed even when deletion fails, so the view shows whatever points
            // remain; the deletion message is set afterwards so the count text does not replace it.
            await RefreshAsync();
            StatusMessage = msg;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
