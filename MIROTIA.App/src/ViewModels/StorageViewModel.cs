/*
 * Shows drive capacity and runs a cancellable large-file scan for a UI, through observable
 * collections and generated commands. RefreshDrivesAsync fills Drives and DriveRoots from the
 * storage service and keeps SelectedRootPath on an existing root. AnalyzeLargeFilesAsync reads
 * that root and the threshold index, scans through the storage service and fills LargeFiles. Files
 * chosen from that list can be opened in their folder or deleted, and a deleted file also leaves
 * the list.
 */
namespace MIROTIA.App.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core.Models;
using MIROTIA.Core.Interfaces;

/// <summary>
/// Drive storage analysis and large file discovery ViewModel.
/// </summary>
public partial class StorageViewModel : ObservableObject
{
    private readonly IStorageService _storage;
    private readonly ISystemToolsService _tools;
    /// <summary>
    /// Shared by the scan and cancel commands; each new scan replaces it after cancelling the
    /// previous one.
    /// </summary>
    private CancellationTokenSource? _largeFilesCts;

    public StorageViewModel(IStorageService storage, ISystemToolsService tools)
    {
        _storage = storage;
        _tools = tools;
    }

    // ── Drive Browser ─────────────────────────────────────────────
    public ObservableCollection<DriveStorageInfo> Drives { get; } = new();
    public ObservableCollection<string> DriveRoots { get; } = new();

    // ── Large File Analyzer ───────────────────────────────────────
    public ObservableCollection<LargeFileEntry> LargeFiles { get; } = new();

    [ObservableProperty] private bool _isAnalyzingLargeFiles;
    [ObservableProperty] private string _largeFilesStatusText = string.Empty;
    [ObservableProperty] private string _selectedRootPath = "C:\\";
    [ObservableProperty] private int _selectedSizeThresholdIndex = 1;
    [ObservableProperty] private LargeFileEntry? _selectedLargeFile;

    /// <summary>
    /// Enumerates all active logical drives on the system and refreshes capacity bounds.
    /// </summary>
    [RelayCommand]
    public async Task RefreshDrivesAsync()
    {
        var drives = await _storage.GetDrivesAsync();
        Drives.Clear();
        DriveRoots.Clear();
        foreach (var d in drives)
        {
            Drives.Add(d);
            // Each root is the drive letter followed by a backslash, the same form as the default
            // SelectedRootPath.
            DriveRoots.Add(d.DriveLetter + "\\");
        }

        // The selection is only replaced when at least one drive exists and the current path
        // matches none of them, so an empty drive list leaves it unchanged.
        if (DriveRoots.Count > 0 && !DriveRoots.Contains(SelectedRootPath))
        {
            SelectedRootPath = DriveRoots[0];
        }
    }

    /// <summary>
    /// Performs a deep, asynchronous scan of the selected root for files exceeding a specific size threshold.
    /// </summary>
    [RelayCommand]
    public async Task AnalyzeLargeFilesAsync()
    {
        // Cancelling first lets a scan still in progress stop and report the cancelled status
        // before this one takes over.
        _largeFilesCts?.Cancel();
        _largeFilesCts = new CancellationTokenSource();
        IsAnalyzingLargeFiles = true;
        LargeFiles.Clear();

        // Indexes outside 0 to 3 fall back to 100 MB, the same value as the default index 1.
        long minMb = SelectedSizeThresholdIndex switch
        {
            0 => 50,
            1 => 100,
            2 => 250,
            3 => 500,
            _ => 100
        };

        LargeFilesStatusText = $"Scanning {SelectedRootPath} for files > {minMb} MB...";

        try
        {
            // The threshold goes in as bytes, so 100 MB becomes 100 × 1024 × 1024 = 104,857,600.
            var results = await _storage.FindLargeFilesAsync(
                SelectedRootPath, minMb * 1024L * 1024L, 60, _largeFilesCts.Token);

            foreach (var entry in results)
            {
                LargeFiles.Add(entry);
            }

            LargeFilesStatusText = results.Count > 0
                ? $"Found {results.Count} large files (> {minMb} MB) on {SelectedRootPath}."
                : $"No files larger than {minMb} MB found on {SelectedRootPath}.";
        }
        catch (OperationCanceledException)
        {
            // Other exceptions propagate, but the finally block still clears the busy flag.
            LargeFilesStatusText = "Large file analysis cancelled.";
        }
        finally
        {
            IsAnalyzingLargeFiles = false;
        }
    }

    [RelayCommand]
    private void CancelLargeFiles()
    {
        _largeFilesCts?.Cancel();
    }

    [RelayCommand]
    private void OpenSelectedFileLocation()
    {
        if (SelectedLargeFile != null)
        {
            _tools.OpenFileLocation(SelectedLargeFile.FullPath);
        }
    }

    /// <summary>
    /// Performs an explicit, irreversible deletion of a selected heavy file on disk.
    /// </summary>
    public bool DeleteLargeFileExplicit(LargeFileEntry entry)
    {
        try
        {
            // The entry is removed only after a successful delete; a missing file or any exception
            // leaves the list unchanged and returns false.
            if (File.Exists(entry.FullPath))
            {
                File.Delete(entry.FullPath);
                LargeFiles.Remove(entry);
                return true;
            }
        }
        catch { }
        return false;
    }
}
