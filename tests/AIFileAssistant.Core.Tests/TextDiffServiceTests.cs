/*
 * Checks that ComputeDiff aligns two texts line by line. Each line is marked unchanged, changed,
 * removed or added, with one-based line numbers for each side and null for the side that lacks the
 * line.
 */
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class TextDiffServiceTests
{
    private readonly TextDiffService _service = new();

    [Fact]
    public void MarksAddedRemovedAndChangedLinesWithLineNumbers()
    {
        var lines = _service.ComputeDiff("a\nold\nb\ngone\nc", "a\nnew\nb\nc\nadded");

        Assert.Equal(
            [
                new TextDiffLine(DiffType.Unchanged, 1, 1, "a", "a"),
                new TextDiffLine(DiffType.Changed, 2, 2, "old", "new"),
                new TextDiffLine(DiffType.Unchanged, 3, 3, "b", "b"),
                new TextDiffLine(DiffType.Removed, 4, null, "gone", null),
                new TextDiffLine(DiffType.Unchanged, 5, 4, "c", "c"),
                new TextDiffLine(DiffType.Added, null, 5, null, "added")
            ],
            lines);
    }

    [Fact]
    public void IdenticalTextsGiveNoLinesAndWhitespaceCounts()
    {
        // A "\n" against "\r\n" gives no lines, so line endings alone don't count as a change, but
        // a trailing space does.
        Assert.Empty(_service.ComputeDiff("same\ntext", "same\r\ntext"));
        Assert.Equal(DiffType.Changed, Assert.Single(_service.ComputeDiff("x", "x ")).Type);
    }
}
