/*
 * View-model behind the scan-and-clean screen: it runs a quick or deep junk scan through the
 * cleaning service, fills Categories with the results, lets the user adjust the selection, then
 * passes Categories to the service for cleaning and shows the summary. Scan and clean share one
 * cancellation source, so starting either one cancels whatever was running, and CancelOperation
 * stops the current one. Progress reports feed the observable properties. Settings supply the
 * language, which picks Arabic or English text, and the notification switches. Settings also keep
 * the last scan time.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core;
using MIROTIA.Core.Enums;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class ScanAndCleanerViewModel : ObservableObject
{
    private readonly ICleaningService _cleaning;
    private readonly ISettingsService _settings;
    private readonly INotificationService _notifications;
    /// <summary>
    /// Shared by RunScanAsync and CleanSelectedAsync. Each replaces it after cancelling the
    /// previous one, so only the newest operation's token stays live.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<JunkCategoryItem> Categories { get; } = new();

    [ObservableProperty]
    private bool _isDeepScanMode;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _isCleaning;

    [ObservableProperty]
    private bool _hasScanResults;

    [ObservableProperty]
    private bool _hasCleanSummary;

    [ObservableProperty]
    private string _currentScanCategory = "Ready";

    [ObservableProperty]
    private string _currentCleanOperation = string.Empty;

    [ObservableProperty]
    private long _filesAnalyzed;

    [ObservableProperty]
    private long _filesProcessed;

    [ObservableProperty]
    private long _filesRemaining;

    [ObservableProperty]
    private string _estimatedSpaceText = "0 B";

    [ObservableProperty]
    private string _freedSoFarText = "0 B";

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _cleanStatusText = string.Empty;

    [ObservableProperty]
    private CleanSummaryResult? _lastSummary;

    public ScanAndCleanerViewModel(
        ICleaningService cleaning,
        ISettingsService settings,
        INotificationService notifications)
    {
        _cleaning = cleaning;
        _settings = settings;
        _notifications = notifications;
    }

    [RelayCommand]
    public async Task RunScanAsync(bool deep)
    {
        // Cancelling first means a rescan started mid-scan or mid-clean stops the older run before
        // this one begins.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        IsDeepScanMode = deep;
        IsScanning = true;
        HasCleanSummary = false;
        HasScanResults = false;
        // Starts at 5 rather than 0 so the bar shows movement before the first progress report
        // arrives.
        ProgressPercent = 5;
        FilesAnalyzed = 0;
        EstimatedSpaceText = "0 B";
        Categories.Clear();

        // Captured once per run, so a language change during the scan does not alter this run's
        // messages.
        var isAr = _settings.Current.Language == AppLanguage.Arabic;
        CurrentScanCategory = isAr ? "جاري فحص النظام..." : "Scanning...";

        // Progress<T> posts its handler to the synchronization context captured here, so these
        // property updates run on the thread that started the scan.
        var progress = new Progress<ScanProgressReport>(rep =>
        {
            // The category string is passed both as the lookup key and as the second argument.
            CurrentScanCategory = ThemeAndLocalizationManager.GetString(rep.CurrentCategory, rep.CurrentCategory);
            FilesAnalyzed = rep.FilesAnalyzed;
            EstimatedSpaceText = FormatUtility.FormatBytes(rep.EstimatedRecoverableBytes);
            ProgressPercent = rep.PercentComplete;
        });

        try
        {
            // Only OperationCanceledException is caught below, so any other failure propagates
            // after the finally block resets IsScanning. In that case the scan time is not saved.
            var results = await _cleaning.ScanAsync(deep, progress, _cts.Token);
            foreach (var item in results)
            {
                item.DisplayName = ThemeAndLocalizationManager.GetString(item.NameKey, item.TargetPathDisplay);
                item.DisplayDescription = ThemeAndLocalizationManager.GetString(item.DescriptionKey, string.Empty);
                Categories.Add(item);
            }
            HasScanResults = true;
            _settings.Current.LastScanUtc = DateTime.UtcNow;
            await _settings.SaveAsync(_settings.Current);
            // Replaces the scan-wide estimate from the progress reports with the total of the
            // selected categories. The notification below therefore reports the selected total.
            UpdateEstimatedSelected();

            if (_settings.Current.NotifyScanCompleted)
            {
                await _notifications.AddAsync(
                    deep ? (isAr ? "اكتمل الفحص العميق" : "Deep Scan Completed") : (isAr ? "اكتمل الفحص السريع" : "Quick Scan Completed"),
                    isAr ? $"تم فحص {FilesAnalyzed:N0} ملف. المساحة المقدرة: {EstimatedSpaceText}." : $"Analyzed {FilesAnalyzed:N0} files. Recoverable estimate: {EstimatedSpaceText}.",
                    NotificationSeverity.Info);
            }
        }
        catch (OperationCanceledException)
        {
            CurrentScanCategory = isAr ? "تم إلغاء الفحص" : "Scan cancelled";
        }
        finally
        {
            IsScanning = false;
        }
    }

    [RelayCommand]
    public async Task CleanSelectedAsync()
    {
        // There is no IsScanning check here. Starting a clean during a scan cancels that scan
        // through the shared token source below.
        if (IsCleaning || Categories.Count == 0)
            return;

        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        IsCleaning = true;
        HasCleanSummary = false;
        HasScanResults = false;
        ProgressPercent = 0;

        var isAr = _settings.Current.Language == AppLanguage.Arabic;

        var progress = new Progress<CleanProgressReport>(rep =>
        {
            CurrentScanCategory = ThemeAndLocalizationManager.GetString(rep.CurrentCategory, rep.CurrentCategory);
            CurrentCleanOperation = rep.CurrentOperation;
            FilesProcessed = rep.FilesProcessed;
            // Clamped so a report with more processed than total files shows 0 instead of a
            // negative count, for example 12 processed of 10 gives 0.
            FilesRemaining = Math.Max(0, rep.TotalFiles - rep.FilesProcessed);
            FreedSoFarText = FormatUtility.FormatBytes(rep.BytesFreedSoFar);
            ProgressPercent = rep.PercentComplete;
            CleanStatusText = isAr
                ? $"تم تحرير {FreedSoFarText} ({rep.FilesProcessed} / {rep.TotalFiles})"
                : $"Freed {FreedSoFarText} ({rep.FilesProcessed} / {rep.TotalFiles})";
        });

        // There is no OperationCanceledException handler here, unlike in RunScanAsync: a cancelled
        // clean does not throw but returns a summary marked Cancelled.
        try
        {
            // The whole Categories collection is passed. If this call throws, the results stay in
            // Categories while HasScanResults remains false.
            var summary = await _cleaning.CleanAsync(Categories, progress, _cts.Token);
            LastSummary = summary;
            HasCleanSummary = true;
            // The scan results are discarded after a clean, so a new scan is needed before
            // cleaning again.
            Categories.Clear();
            EstimatedSpaceText = "0 B";
            CleanStatusText = isAr
                ? $"تم حذف {summary.RemovedFilesCount} ملف، وتحرير {FormatUtility.FormatBytes(summary.FreedBytes)} (تم تخطي: {summary.SkippedFilesCount}، فشل: {summary.FailedOperationsCount})"
                : $"Removed {summary.RemovedFilesCount} files, freed {FormatUtility.FormatBytes(summary.FreedBytes)} (Skipped: {summary.SkippedFilesCount}, Failed: {summary.FailedOperationsCount})";

            if (_settings.Current.NotifyCleanCompleted)
            {
                await _notifications.AddAsync(
                    isAr ? "اكتمل التنظيف" : "Cleaning Completed",
                    isAr ? $"تم تحرير {FormatUtility.FormatBytes(summary.FreedBytes)} ({summary.RemovedFilesCount} ملف)." : $"Freed {FormatUtility.FormatBytes(summary.FreedBytes)} across {summary.RemovedFilesCount} files.",
                    NotificationSeverity.Success);
            }
        }
        finally
        {
            IsCleaning = false;
        }
    }

    [RelayCommand]
    private void CancelOperation()
    {
        _cts?.Cancel();
    }

    [RelayCommand]
    private void SelectAllSafe()
    {
        foreach (var c in Categories)
            c.IsSelected = c.Safety == SafetyLevel.Safe;
        RefreshCategoriesUi();
        UpdateEstimatedSelected();
    }

    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var c in Categories)
            c.IsSelected = false;
        RefreshCategoriesUi();
        UpdateEstimatedSelected();
    }

    /// <summary>
    /// Clearing and re-adding the same items raises a Reset and then Add notifications. Bound lists
    /// rebuild their rows and pick up changed selection or display text.
    /// </summary>
    private void RefreshCategoriesUi()
    {
        var list = new List<JunkCategoryItem>(Categories);
        Categories.Clear();
        foreach (var i in list)
            Categories.Add(i);
    }

    public void RefreshLocalizedCategories()
    {
        // Returns early so an empty list does not trigger a pointless rebuild.
        if (Categories.Count == 0) return;
        foreach (var c in Categories)
        {
            c.DisplayName = ThemeAndLocalizationManager.GetString(c.NameKey, c.TargetPathDisplay);
            c.DisplayDescription = ThemeAndLocalizationManager.GetString(c.DescriptionKey, string.Empty);
        }
        RefreshCategoriesUi();
    }

    public void UpdateEstimatedSelected()
    {
        // Sums EstimatedBytes over the selected items only. For example, selected items of 1024
        // and 2048 bytes give 3072, which is then formatted for display.
        var bytes = Categories.Where(c => c.IsSelected).Sum(c => c.EstimatedBytes);
        EstimatedSpaceText = FormatUtility.FormatBytes(bytes);
    }
}
