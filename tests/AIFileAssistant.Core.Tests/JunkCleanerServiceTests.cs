/*
 * Tests JunkCleanerService against a temp folder reached through the TMPDIR environment variable.
 * A scan should list only files older than two hours, including files in subfolders. A clean
 * should delete only the items still ticked and return the bytes it freed. A second test checks
 * how the summary splits its totals by selection and safety level.
 */
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

/// <summary>
/// The tests change a process-wide environment variable, so they share a collection, which xUnit
/// does not run in parallel with other collections.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public class JunkCleanerServiceTests
{
    [Fact]
    public async Task ListsTempFilesOlderThanTwoHoursAndCleansOnlySelectedOnes()
    {
        // The files are 3, 2.5 and 1.5 hours old, so a two-hour cutoff keeps old and nested and
        // skips fresh.
        using var temp = new EnvironmentFolder("TMPDIR");
        var old = temp.Write("old.tmp", 100, TimeSpan.FromHours(3));
        var nested = temp.Write(Path.Combine("sub", "nested.log"), 50, TimeSpan.FromHours(2.5));
        var fresh = temp.Write("fresh.tmp", 70, TimeSpan.FromHours(1.5));
        var service = new JunkCleanerService();

        var summary = await service.ScanJunkAsync(new Progress<string>());

        Assert.Equal(new[] { old, nested }.Order(), summary.Items.Select(i => i.Path).Order());
        Assert.All(summary.Items, i =>
        {
            Assert.Equal(JunkCategory.UserTemp, i.Category);
            Assert.Equal(JunkSafetyLevel.Safe, i.SafetyLevel);
            Assert.True(i.IsSelected);
        });
        // 100 + 50 = 150, and every item is Safe, so nothing needs review.
        Assert.Equal(150, summary.TotalFreeableBytes);
        Assert.Equal(150, summary.SafeToCleanBytes);
        Assert.Equal(0, summary.ReviewNeededBytes);

        // Unticks nested through a record copy. The clean then frees only old's 100 bytes and
        // leaves nested on disk.
        var choice = summary.Items.Select(i => i.Path == nested ? i with { IsSelected = false } : i).ToList();
        var freed = await service.CleanItemsAsync(choice, new Progress<double>());

        Assert.Equal(100, freed);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(nested));
        Assert.True(File.Exists(fresh));
    }

    [Fact]
    public void FreeableTotalCountsOnlyTheTickedItemsThatACleanFrees()
    {
        var summary = new JunkScanSummary(new[]
        {
            new JunkItem("a.tmp", "a.tmp", 100, JunkCategory.UserTemp, JunkSafetyLevel.Safe, true),
            new JunkItem("b.dmp", "b.dmp", 40, JunkCategory.CrashDumps, JunkSafetyLevel.Review, false),
        });

        // Only the ticked a.tmp counts toward the freeable and safe totals. The unticked 40-byte
        // Review item still shows under review.
        Assert.Equal(100, summary.TotalFreeableBytes);
        Assert.Equal(100, summary.SafeToCleanBytes);
        Assert.Equal(40, summary.ReviewNeededBytes);
    }
}
