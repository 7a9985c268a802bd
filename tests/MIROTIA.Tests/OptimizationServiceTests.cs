using MIROTIA.Core.Models;
using MIROTIA.Services.Optimization;

namespace MIROTIA.Tests;

public class OptimizationServiceTests
{
    private const ulong GB = 1024UL * 1024 * 1024;

    [Fact]
    public async Task TopProcessesIncludeThisProcessHeaviestFirst()
    {
        // A limit of 1000 is large enough to include this test process.
        var top = await new OptimizationService().GetTopProcessesAsync(1000);

        Assert.Contains(top, p => p.ProcessId == Environment.ProcessId && p.WorkingSetBytes > 0);
        // Processes are ordered by CPU, highest first.
        Assert.All(top.Zip(top.Skip(1)), pair => Assert.True(pair.First.CpuPercent >= pair.Second.CpuPercent));
    }

    [Fact]
    public async Task UnknownPowerPlanIsRefused()
    {
        // An unknown plan is refused and named in the message.
        var (ok, message) = await new OptimizationService().SetPowerPlanAsync("turbo");

        Assert.False(ok);
        Assert.Contains("turbo", message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RecommendationsFollowFullDrivesAndJunkInEitherLanguage(bool isArabic)
    {
        var service = new OptimizationService();
        var healthy = new HardwareSnapshot { RamUsagePercent = 40 };
        var roomy = new DriveStorageInfo { DriveLetter = "C:", TotalBytes = 100 * GB, FreeBytes = 60 * GB };
        var full = new DriveStorageInfo { DriveLetter = "D:", TotalBytes = 100 * GB, FreeBytes = 2 * GB };
        var junk = new[] { new JunkCategoryItem { Id = "UserTp", EstimatedBytes = 2L * (long)GB } };

        // RAM at 40%, a drive 60% free and no junk give no recommendations.
        Assert.Empty(await service.BuildRealRecommendationsAsync(healthy, [roomy], [], null, isArabic));

        // D: with 2 GB free of 100 gives the drive recommendation first, and 2 GB of UserTp junk
        // gives the second.
        var recs = await service.BuildRealRecommendationsAsync(healthy, [roomy, full], [], junk, isArabic);
        Assert.Equal(2, recs.Count);
        Assert.Contains("D:", recs[0].Title);
        Assert.Contains("2 GB", recs[1].Description);
        // Arabic script appears exactly when isArabic is true.
        Assert.All(recs, r => Assert.Equal(isArabic, System.Text.RegularExpressions.Regex.IsMatch(r.Title + r.Description, @"\p{IsArabic}")));
    }
}
