using MIROTIA.Core.Models;
using MIROTIA.Infrastructure.Database;
using MIROTIA.Infrastructure.Repositories;

namespace MIROTIA.Tests;

public class HistoryServiceTests
{
    [Fact]
    public async Task RecordedSummaryComesBackIsSearchableAndIsCleared()
    {
        using var dir = new TempDir();
        var history = new SqliteHistoryService(new SqliteDatabase(dir.File("history.db")));
        // UTC kind lets the stored timestamp come back equal.
        var completed = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
        await history.AddCleaningRecordAsync(new CleanSummaryResult
        {
            CompletedAtUtc = completed,
            OperationType = "Deep File Cleaning",
            CategoriesProcessed = ["UserTp", "ExplCache"],
            FreedBytes = 4096,
            RemovedFilesCount = 3,
            FailedOperationsCount = 1,
            Notes = ["Failed to empty Recycle Bin."]
        });

        var record = Assert.Single(await history.GetCleaningHistoryAsync());
        Assert.Equal(completed, record.TimestampUtc);
        // Categories are stored joined with ", ".
        Assert.Equal("UserTp, ExplCache", record.Categories);
        Assert.Equal(3, record.FilesRemoved);
        Assert.Equal(4096, record.SpaceRecoveredBytes);
        // One failed operation makes the status "Completed with errors", and the notes become
        // Details.
        Assert.Equal("Completed with errors", record.FinalStatus);
        Assert.Equal("Failed to empty Recycle Bin.", record.Details);

        // Search over categories ignores case.
        Assert.Single(await history.GetCleaningHistoryAsync("explcache"));
        Assert.Empty(await history.GetCleaningHistoryAsync("no-such-thing"));

        await history.ClearHistoryAsync();
        Assert.Empty(await history.GetCleaningHistoryAsync());
    }
}
