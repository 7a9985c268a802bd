using MIROTIA.Infrastructure.Database;
using MIROTIA.Infrastructure.Repositories;
using MIROTIA.Services.Cleaning;

namespace MIROTIA.Tests;

[Collection("Sandbox")]
public class CleaningServiceTests
{
    [Fact]
    public async Task QuickScanCountsTheTrashAndCleaningItEmptiesIt()
    {
        using var sandbox = new Sandbox();
        var trash = Path.Combine(sandbox.Path, "Trash");
        Directory.CreateDirectory(Path.Combine(trash, "info"));
        Directory.CreateDirectory(Path.Combine(trash, "files"));
        File.WriteAllText(Path.Combine(trash, "info", "old.txt.trashinfo"), "[Trash Info]\nPath=/old.txt\nDeletionDate=2026-12-01T08:00:00\n");
        File.WriteAllBytes(Path.Combine(trash, "files", "old.txt"), new byte[1000]);
        var service = new CleaningService(new SqliteHistoryService(new SqliteDatabase(sandbox.File("history.db"))));

        var recycle = Assert.Single(await service.ScanAsync(false), c => c.Id == "Recycle");
        Assert.Equal(1, recycle.FileCount);
        Assert.Equal(1000, recycle.EstimatedBytes);

        recycle.IsSelected = true;
        var summary = await service.CleanAsync([recycle]);
        Assert.Equal(1, summary.RemovedFilesCount);
        Assert.Equal(1000, summary.FreedBytes);
        Assert.Empty(Directory.EnumerateFiles(trash, "*", SearchOption.AllDirectories));
    }
}
