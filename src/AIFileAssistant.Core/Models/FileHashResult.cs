/*
 * Hash algorithm choices and the per-file record carrying the digest and the file size.
 */
namespace AIFileAssistant.Core.Models;

/// <summary>哈希算法，顺序与界面下拉框一致。</summary>
public enum HashAlgorithmType
{
    Md5,
    Sha1,
    Sha256,
    Sha512
}

/// <summary>一个文件的哈希结果，HashString 为小写十六进制。</summary>
public sealed record FileHashResult(
    string FilePath,
    string FileName,
    HashAlgorithmType Algorithm,
    string HashString,
    long FileSizeBytes);
