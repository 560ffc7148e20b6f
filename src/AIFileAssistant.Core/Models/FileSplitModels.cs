/*
 * Records for splitting one file into parts: the request with its chunk size, each part with its
 * SHA-256, and the manifest listing them.
 */
namespace AIFileAssistant.Core.Models;

public sealed record FileSplitConfig(string SourcePath, string OutputDirectory, long ChunkBytes);

public sealed record SplitPartInfo(string PartFilePath, long PartSizeBytes, string ChecksumSha256);

/// <summary>切分清单，以 <c>&lt;文件名&gt;.split-manifest.json</c> 写在分卷旁边，合并后据 MasterSha256 校验。</summary>
public sealed record SplitManifest(
    string SourceFileName,
    long TotalSizeBytes,
    int TotalParts,
    string MasterSha256,
    IReadOnlyList<SplitPartInfo> Parts);
