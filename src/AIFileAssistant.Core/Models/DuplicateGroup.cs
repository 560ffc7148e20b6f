namespace AIFileAssistant.Core.Models;

/// <summary>体积与内容哈希都相同的一组文件。</summary>
public sealed record DuplicateGroup(IReadOnlyList<string> FilePaths, long FileSizeBytes);
