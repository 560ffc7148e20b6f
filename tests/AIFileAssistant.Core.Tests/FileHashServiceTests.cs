using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class FileHashServiceTests : TempDirectoryTest
{
    [Fact]
    public async Task ComputesKnownHashesAndMatchesIgnoringCaseAndBlanks()
    {
        var path = Path.Combine(Dir, "abc.txt");
        File.WriteAllText(path, "abc");
        var service = new FileHashService();

        // The missing file is left out of the batch rather than returned as an entry, so only one
        // result remains.
        var md5 = Assert.Single(await service.ComputeBatchAsync([Path.Combine(Dir, "gone.txt"), path], HashAlgorithmType.Md5));
        var sha256 = await service.ComputeHashAsync(path, HashAlgorithmType.Sha256);

        // These are the standard MD5 and SHA-256 digests of "abc".
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", md5.HashString);
        Assert.Equal(("abc.txt", 3L, HashAlgorithmType.Md5), (md5.FileName, md5.FileSizeBytes, md5.Algorithm));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", sha256.HashString);
        // Matching trims whitespace and ignores hex case, but a single differing digit still
        // fails.
        Assert.True(FileHashService.VerifyMatch(md5.HashString, "  900150983CD24FB0D6963F7D28E17F72\n"));
        Assert.False(FileHashService.VerifyMatch(md5.HashString, "900150983cd24fb0d6963f7d28e17f73"));
    }
}
