namespace AIFileAssistant.Core.Models;

/// <summary>批量重命名方式，顺序与界面单选项一致。</summary>
public enum BatchRenameMode
{
    Sequence,
    PrefixSuffix,
    FindReplace,
    RegexBatch
}

public sealed record BatchRenameConfiguration
{
    public BatchRenameMode Mode { get; init; }
    public string Prefix { get; init; } = "";
    public int StartAt { get; init; } = 1;
    public int Digits { get; init; } = 4;
    public bool IncludeDate { get; init; }
    public string PrefixText { get; init; } = "";
    public string FindText { get; init; } = "";
    public string RegexPattern { get; init; } = "";
}

/// <summary>预览的一项；HasConflict 的项不会被写出。</summary>
public sealed record BatchRenamePreviewItem(string OriginalPath, string TargetPath, bool HasConflict);
