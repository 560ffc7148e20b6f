namespace AIFileAssistant.Core.Models;

/// <summary>最近处理记录的一条：只有文件名与结果，不含文件内容。</summary>
public sealed record ProcessedItemRecord(
    string ToolId,
    string ToolTitle,
    string InputPath,
    string? OutputPath,
    bool Success,
    string Note,
    DateTime Timestamp);
