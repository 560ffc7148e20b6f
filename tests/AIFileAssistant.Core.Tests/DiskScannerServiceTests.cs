using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class DiskScannerServiceTests : TempDirectoryTest
{
    private readonly DiskScannerService _service = new();

    private string Write(string relative, int size, byte fill = 1)
    {
        var path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat(fill, size).ToArray());
        return path;
    }

    [Fact]
    public async Task LargeFilesAreAtLeastTheThresholdLargestFirstAndCapped()
    {
        // 99 bytes is just under the threshold of 100 and must be left out, while edge.bin at
        // exactly 100 counts, because the threshold is inclusive.
        Write("small.bin", 99);
        Write("edge.bin", 100);
        Write("sub/deep/big.bin", 300);
        Write("sub/mid.bin", 200);
        // A file in a dot-prefixed folder is still scanned: dot.bin at 150 bytes shows up in the
        // uncapped list.
        Write(".hidden/dot.bin", 150);
        var seen = 0;

        // With a cap of 2, only the two largest files come back, but progress still ends at 5, the
        // count of every file visited.
        var files = await _service.ScanLargeFilesAsync(Dir, 100, 2, new SyncProgress<int>(n => seen = n));

        Assert.Equal(["big.bin", "mid.bin"], files.Select(f => f.FileName));
        Assert.Equal(300, files[0].SizeBytes);
        Assert.Equal(Path.Combine(Dir, "sub", "deep", "big.bin"), files[0].FilePath);
        Assert.Equal(5, seen);
        // With a cap of 10, all four files of at least 100 bytes are returned, largest first.
        // small.bin is still excluded.
        Assert.Equal(["big.bin", "mid.bin", "dot.bin", "edge.bin"], (await _service.ScanLargeFilesAsync(Dir, 100, 10)).Select(f => f.FileName));
    }

    [Fact]
    public async Task DuplicatesAreSameSizeAndSameContent()
    {
        var a = Write("a.bin", 50, 7);
        var b = Write("sub/b.bin", 50, 7);
        // c.bin has the same size but different bytes, and d.bin has the same bytes but a
        // different size, so neither joins the group.
        Write("c.bin", 50, 8);
        Write("d.bin", 10, 7);
        // The two empty files match each other, yet they must not form a duplicate group.
        Write("e.bin", 0);
        Write("sub/f.bin", 0);

        var group = Assert.Single(await _service.FindDuplicatesAsync(Dir));

        Assert.Equal(50, group.FileSizeBytes);
        Assert.Equal(new[] { a, b }.Order(), group.FilePaths.Order());
    }

    [Fact]
    public async Task CancellingStopsTheScans()
    {
        // The two same-size pairs give the duplicate scan content to compare, so it reaches a
        // progress report.
        Write("a.bin", 5);
        Write("b.bin", 5);
        Write("c.bin", 6);
        Write("d.bin", 6);
        using var cts = new CancellationTokenSource();
        var reports = 0;
        // The first report cancels the token, and later checks see it already cancelled.
        var cancelOnFirstReport = new SyncProgress<double>(_ => { reports++; cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.FindDuplicatesAsync(Dir, cancelOnFirstReport, cts.Token));
        // The token is already cancelled here, so the large-file scan throws and reports nothing.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.ScanLargeFilesAsync(Dir, 0, 10, null, cts.Token));
        // Exactly one report shows that the duplicate scan stopped straight after cancellation.
        Assert.Equal(1, reports);
    }
}
