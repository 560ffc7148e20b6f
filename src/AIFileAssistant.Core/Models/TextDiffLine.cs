/*
 * Line-level diff kinds, and the row record pairing original and modified sides with their line
 * numbers.
 */
namespace AIFileAssistant.Core.Models;

public enum DiffType
{
    Unchanged,
    Added,
    Removed,
    Changed
}

/// <summary>逐行差异的一行；不存在的一侧行号与文本为 null。</summary>
public sealed record TextDiffLine(
    DiffType Type,
    int? LineNumberOriginal,
    int? LineNumberModified,
    string? OriginalText,
    string? ModifiedText);
