using MIROTIA.Core.Enums;
using MIROTIA.Core.Models;
using MIROTIA.Infrastructure.Database;
using MIROTIA.Infrastructure.Repositories;
using MIROTIA.Services.Cleaning;

namespace MIROTIA.Tests;

[Collection("Sandbox")]
public class CleaningServiceTests
{
    [Fact]
    public async Task QuickScanCountsTheTrashAndCleaningItEmptiesItEvenWhenCancelledAtThatStep()
    {
        using var sandbox = new Sandbox();
        // The trash has info and files folders. One .trashinfo entry with its 1000-byte file
        // counts as one file of 1000 bytes.
        var trash = sandbox.File("data/Trash");
        Directory.CreateDirectory(Path.Combine(trash, "info"));
        Directory.CreateDirectory(Path.Combine(trash, "files"));
        File.WriteAllText(Path.Combine(trash, "info", "old.txt.trashinfo"), "[Trash Info]\nPath=/old.txt\nDeletionDate=2026-12-01T08:00:00\n");
        File.WriteAllBytes(Path.Combine(trash, "files", "old.txt"), new byte[1000]);
        var history = new SqliteHistoryService(new SqliteDatabase(sandbox.File("history.db")));
        var service = new CleaningService(history);

        var categories = await service.ScanAsync(false);
        var recycle = Assert.Single(categories, c => c.Id == "Recycle");
        Assert.Equal(1, recycle.FileCount);
        Assert.Equal(1000, recycle.EstimatedBytes);

        // Cancel lands while the bin step reports, before its work starts: the bin is still
        // emptied, the next category is not cleaned, and the run is recorded as cancelled.
        recycle.IsSelected = true;
        using var cts = new CancellationTokenSource();
        // SyncProgress makes the cancel happen inside the first report call. An asynchronous
        // progress would cancel at an unpredictable point.
        var summary = await service.CleanAsync([recycle, categories.Single(c => c.Id == "UserTp")],
            new SyncProgress<CleanProgressReport>(_ => cts.Cancel()), cts.Token);
        // The cancelled run still counts the bin's file and bytes.
        Assert.Equal((true, 1L, 1000L), (summary.Cancelled, summary.RemovedFilesCount, summary.FreedBytes));
        Assert.Empty(Directory.EnumerateFiles(trash, "*", SearchOption.AllDirectories));
        Assert.Equal("Cancelled", Assert.Single(await history.GetCleaningHistoryAsync()).FinalStatus);
    }

    [Fact]
    public async Task QuickAndDeepScansCountAndSizeEachCategory()
    {
        using var sandbox = new Sandbox();
        // UserTp gets two files of 100 and 200 bytes, and ExplCache one of 300.
        PutTempAndExplorerJunk(sandbox);
        // This file must stay out of ExplCache, which still reads one file of 300 bytes.
        Put(sandbox.File("data/Microsoft/Windows/Explorer/notes.txt"), 50);
        // Edge cache is only looked at by the deep scan.
        Put(sandbox.File("data/Microsoft/Edge/User Data/Default/Cache/Cache_Data/f_000001"), 400);
        var service = new CleaningService(new SqliteHistoryService(new SqliteDatabase(sandbox.File("history.db"))));
        var reports = new List<ScanProgressReport>();

        var quick = (await service.ScanAsync(false, new SyncProgress<ScanProgressReport>(reports.Add))).ToDictionary(c => c.Id);
        var deep = (await service.ScanAsync(true)).ToDictionary(c => c.Id);

        Assert.Equal((2L, 300L), (quick["UserTp"].FileCount, quick["UserTp"].EstimatedBytes));
        Assert.Equal((1L, 300L), (quick["ExplCache"].FileCount, quick["ExplCache"].EstimatedBytes));
        // A quick scan preselects exactly the Safe categories.
        Assert.All(quick.Values, c => Assert.Equal(c.Safety == SafetyLevel.Safe, c.IsSelected));
        Assert.False(quick["Recycle"].IsSelected);
        Assert.Equal(100, reports[^1].PercentComplete);
        Assert.DoesNotContain("EdgeCache", quick.Keys);
        Assert.Equal((1L, 400L), (deep["EdgeCache"].FileCount, deep["EdgeCache"].EstimatedBytes));
        Assert.Contains("ChromeCache", deep.Keys);
    }

    [Fact]
    public async Task CleanDeletesOnlySelectedFilesInsideTheAllowedRootsAndRecordsTheRun()
    {
        using var sandbox = new Sandbox();
        PutTempAndExplorerJunk(sandbox);
        var outside = sandbox.File("home/keep.txt");
        Put(outside, 10);
        var history = new SqliteHistoryService(new SqliteDatabase(sandbox.File("history.db")));
        var service = new CleaningService(history);
        var categories = await service.ScanAsync(false);
        var temp = categories.Single(c => c.Id == "UserTp");
        // A file outside the allowed roots in a selected category is skipped, not deleted.
        temp.DiscoveredFiles.Add(outside);
        // A deselected category is left untouched and kept out of the history record.
        categories.Single(c => c.Id == "ExplCache").IsSelected = false;

        var summary = await service.CleanAsync(categories);

        // Removed 2 and freed 300 = 100 + 200 from the temp files; the outside file is the one
        // skip.
        Assert.Equal((2L, 1L, 300L), (summary.RemovedFilesCount, summary.SkippedFilesCount, summary.FreedBytes));
        Assert.False(File.Exists(sandbox.File("tmp/a.tmp")) || File.Exists(sandbox.File("tmp/sub/b.log")));
        Assert.True(File.Exists(outside) && File.Exists(sandbox.File("data/Microsoft/Windows/Explorer/thumbcache_96.db")));
        var record = Assert.Single(await history.GetCleaningHistoryAsync());
        Assert.Equal((2L, 300L), (record.FilesRemoved, record.SpaceRecoveredBytes));
        Assert.DoesNotContain("ExplCache", record.Categories);
    }

    private static void PutTempAndExplorerJunk(Sandbox sandbox)
    {
        Put(sandbox.File("tmp/a.tmp"), 100);
        Put(sandbox.File("tmp/sub/b.log"), 200);
        Put(sandbox.File("data/Microsoft/Windows/Explorer/thumbcache_96.db"), 300);
    }

    private static void Put(string path, int size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
    }
}

/// <summary>Progress that reports synchronously, so every report is handled when the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
