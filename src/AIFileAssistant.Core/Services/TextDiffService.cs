/*
 * Runs a DiffPlex side-by-side diff on two strings and flattens its paired old and new rows into
 * one TextDiffLine list, choosing Unchanged, Changed, Removed or Added from the left row's change
 * type.
 */
using AIFileAssistant.Core.Models;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace AIFileAssistant.Core.Services;

/// <summary>逐行比较两段文本（DiffPlex 并排模型）：同一处删一行又加一行记为一行 Changed。</summary>
public sealed class TextDiffService
{
    /// <summary>全部行，含未变的行；两侧没有任何差异时为空。</summary>
    public IReadOnlyList<TextDiffLine> ComputeDiff(string original, string modified)
    {
        var model = SideBySideDiffBuilder.Diff(original, modified, ignoreWhiteSpace: false, ignoreCase: false);
        // Zip can pair the rows one to one because the side-by-side model pads both sides to the
        // same row count. Any left type not listed falls to Added.
        var lines = model.OldText.Lines.Zip(model.NewText.Lines, (left, right) => left.Type switch
        {
            ChangeType.Unchanged => new TextDiffLine(DiffType.Unchanged, left.Position, right.Position, left.Text, right.Text),
            ChangeType.Modified => new TextDiffLine(DiffType.Changed, left.Position, right.Position, left.Text, right.Text),
            ChangeType.Deleted => new TextDiffLine(DiffType.Removed, left.Position, null, left.Text, null),
            _ => new TextDiffLine(DiffType.Added, null, right.Position, null, right.Text)
        }).ToList();
        // Identical inputs, including two empty strings, give an empty list rather than a list of
        // Unchanged rows.
        return lines.All(l => l.Type == DiffType.Unchanged) ? [] : lines;
    }
}
