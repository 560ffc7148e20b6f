using System.Text.Json;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class FileSplitterServiceTests : TempDirectoryTest
{
    private readonly FileSplitterService _service = new();

    [Fact]
    public async Task SplitsIntoThreePartsAndMergesBackToTheManifestHash()
    {
        var source = Path.Combine(Dir, "data.bin");
        // 2500 bytes in 1000-byte chunks gives parts of 1000, 1000 and 500. Seed 7 keeps the
        // content the same on every run.
        var bytes = new byte[2500];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(source, bytes);
        var outDir = Path.Combine(Dir, "parts");
        var reported = new List<double>();

        var manifest = await _service.SplitFileAsync(
            new FileSplitConfig(source, outDir, 1000), new SyncProgress<double>(reported.Add));

        Assert.Equal(3, manifest.TotalParts);
        Assert.Equal(2500, manifest.TotalSizeBytes);
        Assert.Equal(["data.bin.part001", "data.bin.part002", "data.bin.part003"], manifest.Parts.Select(p => Path.GetFileName(p.PartFilePath)));
        Assert.Equal([1000L, 1000L, 500L], manifest.Parts.Select(p => p.PartSizeBytes));
        // The final progress value must reach exactly 1.0.
        Assert.Equal(1.0, reported[^1]);
        var hashes = new FileHashService();
        // Each part's checksum in the manifest is the SHA-256 of that part file as written.
        Assert.Equal((await hashes.ComputeHashAsync(manifest.Parts[2].PartFilePath, HashAlgorithmType.Sha256)).HashString,
            manifest.Parts[2].ChecksumSha256);

        // The merge target sits in the same folder as the parts without clashing with any of their
        // names.
        var merged = Path.Combine(outDir, "data.bin");
        await _service.MergeFilesAsync(manifest.Parts.Select(p => p.PartFilePath).ToList(), merged);

        // The manifest is written beside the parts as "<source name>.split-manifest.json".
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "data.bin.split-manifest.json")));
        var expected = json.RootElement.GetProperty("MasterSha256").GetString();
        Assert.Equal(manifest.MasterSha256, expected);
        Assert.Equal(expected, (await hashes.ComputeHashAsync(merged, HashAlgorithmType.Sha256)).HashString);
        Assert.Equal(bytes, File.ReadAllBytes(merged));
    }

    [Fact]
    public async Task RejectsZeroChunkAndMissingPartsWithoutWritingOutput()
    {
        var source = Path.Combine(Dir, "a.txt");
        File.WriteAllText(source, "hello");
        var output = Path.Combine(Dir, "merged.txt");

        // A chunk size of 0 is rejected before any part is written.
        var zero = await Assert.ThrowsAsync<ArgumentException>(() => _service.SplitFileAsync(new FileSplitConfig(source, Dir, 0)));
        // The first part exists but part002 does not, and the merge must fail before the output is
        // created.
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(
            () => _service.MergeFilesAsync([source, Path.Combine(Dir, "a.txt.part002")], output));

        Assert.Equal("分卷大小必须大于 0。", zero.Message);
        Assert.Contains("找不到分卷", missing.Message);
        Assert.False(File.Exists(output));
    }
}
