/*
 * Computes file digests as lowercase hex. ComputeBatchAsync calls ComputeHashAsync for each file
 * in turn, and both go through HashFileAsync. HashFileAsync is internal and also used by
 * DiskScannerService for duplicate detection.
 */
using System.Security.Cryptography;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>文件哈希：MD5 / SHA-1 / SHA-256 / SHA-512，单个或批量计算（批量时跳过读不了的文件），并与给定哈希比对。</summary>
public sealed class FileHashService
{
    public async Task<IReadOnlyList<FileHashResult>> ComputeBatchAsync(IEnumerable<string> files, HashAlgorithmType algorithm)
    {
        var results = new List<FileHashResult>();
        // Files are hashed one after another; results keep input order minus the skipped files.
        foreach (var file in files)
        {
            try
            {
                results.Add(await ComputeHashAsync(file, algorithm));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 读不了的文件跳过，不影响其余文件。
            }
        }

        return results;
    }

    public async Task<FileHashResult> ComputeHashAsync(string path, HashAlgorithmType algorithm)
    {
        // FileInfo supplies the full path, name and length for the result.
        var info = new FileInfo(path);
        var hash = await HashFileAsync(path, algorithm);
        return new FileHashResult(info.FullName, info.Name, algorithm, hash, info.Length);
    }

    /// <summary>忽略大小写与首尾空白比较两个哈希。</summary>
    public static bool VerifyMatch(string hash, string target) =>
        string.Equals(hash.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase);

    internal static async Task<string> HashFileAsync(string path, HashAlgorithmType algorithm, CancellationToken cancellationToken = default)
    {
        // 64 KiB asynchronous reads; FileShare.Read fails with IOException while another process
        // has the file open for writing.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        // Any unlisted algorithm value falls back to SHA-256.
        var name = algorithm switch
        {
            HashAlgorithmType.Md5 => HashAlgorithmName.MD5,
            HashAlgorithmType.Sha1 => HashAlgorithmName.SHA1,
            HashAlgorithmType.Sha512 => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256
        };
        // Lowercase hex, e.g. 64 characters for SHA-256; VerifyMatch ignores case anyway.
        return Convert.ToHexStringLower(await CryptographicOperations.HashDataAsync(name, stream, cancellationToken));
    }
}
