using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class BatchRenameServiceTests : TempDirectoryTest
{
    private readonly BatchRenameService _service = new();

    private IReadOnlyList<string> Files(params string[] names) => names.Select(n =>
    {
        var path = Path.Combine(Dir, n);
        File.WriteAllText(path, n);
        File.SetLastWriteTime(path, new DateTime(2024, 3, 5));
        return path;
    }).ToList();

    [Theory]
    [InlineData(BatchRenameMode.Sequence, "img_", false, "img_007.jpg|img_008.txt")]
    [InlineData(BatchRenameMode.Sequence, "", true, "007_20240305.jpg|008_20240305.txt")]
    [InlineData(BatchRenameMode.PrefixSuffix, "new-", false, "new-photo old.jpg|new-notes old.txt")]
    [InlineData(BatchRenameMode.FindReplace, " old", false, "photo.jpg|notes.txt")]
    [InlineData(BatchRenameMode.RegexBatch, @"\s\w+$", false, "photo.jpg|notes.txt")]
    public void PreviewNamesPerModeKeepingExtensions(BatchRenameMode mode, string text, bool date, string expected)
    {
        var files = Files("photo old.jpg", "notes old.txt");
        var config = new BatchRenameConfiguration
        {
            Mode = mode, Prefix = text, StartAt = 7, Digits = 3, IncludeDate = date,
            PrefixText = text, FindText = text, RegexPattern = text
        };

        var preview = _service.GeneratePreview(files, config);

        Assert.Equal(expected, string.Join("|", preview.Select(p => Path.GetFileName(p.TargetPath))));
        Assert.All(preview, p => Assert.False(p.HasConflict));
    }

    [Fact]
    public void ConflictsAreFlaggedAndSkippedWhileCopiesKeepOriginals()
    {
        var files = Files("a 1.txt", "b 1.txt", "b.txt", "c 1.txt", "c 2.txt");
        var config = new BatchRenameConfiguration { Mode = BatchRenameMode.RegexBatch, RegexPattern = @" \d" };

        var preview = _service.GeneratePreview(files, config);
        var written = _service.ExecuteRename(preview, true);

        // b.txt 已存在；c 1 / c 2 都会变成 c.txt；b.txt 自身名字不变
        Assert.Equal([false, true, true, true, true], preview.Select(p => p.HasConflict));
        Assert.Equal(1, written);
        Assert.Equal("a 1.txt", File.ReadAllText(Path.Combine(Dir, "a.txt")));
        Assert.All(files, f => Assert.True(File.Exists(f)));
        Assert.False(File.Exists(Path.Combine(Dir, "c.txt")));
    }

    [Theory]
    [InlineData(BatchRenameMode.RegexBatch, "[unclosed")]
    [InlineData(BatchRenameMode.PrefixSuffix, "sub/")]
    [InlineData(BatchRenameMode.FindReplace, "")]
    public void UnusableInputMarksEveryItemConflicting(BatchRenameMode mode, string text)
    {
        var config = new BatchRenameConfiguration { Mode = mode, RegexPattern = text, PrefixText = text, FindText = text };

        var preview = _service.GeneratePreview(Files("x.txt"), config);

        Assert.True(Assert.Single(preview).HasConflict);
        Assert.Equal(0, _service.ExecuteRename(preview, true));
    }
}
