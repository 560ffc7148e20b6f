/*
 * Both scans walk the tree lazily through Enumerate, which checks for cancellation before yielding
 * each file. The large-file scan keeps a bounded min-heap, so memory stays at maxResults entries
 * however many files exist. The duplicate scan groups files by length first and hashes only files
 * that share a length with another, using FileHashService.HashFileAsync. Files are then bucketed
 * by digest, and any bucket with more than one path becomes a group.
 */
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 递归扫描目录：找出最大的文件；或先按体积分组、再按内容 SHA-256 找出重复文件。读不了的目录与文件跳过。
/// </summary>
public sealed class DiskScannerService
{
    /// <summary>不小于 minBytes 的文件，从大到小最多 maxResults 个；progress 报告已遍历的文件数。</summary>
    public Task<IReadOnlyList<LargeFileInfo>> ScanLargeFilesAsync(
        string root, long minBytes, int maxResults, IProgress<int>? progress = null, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<LargeFileInfo>>(() =>
        {
            // Min-priority queue keyed by length: Dequeue removes the smallest, so it holds the
            // largest files seen so far.
            var largest = new PriorityQueue<FileInfo, long>();
            var seen = 0;
            foreach (var file in Enumerate(root, cancellationToken))
            {
                // Progress every 500 files keeps reporting cheap.
                if (++seen % 500 == 0)
                {
                    progress?.Report(seen);
                }

                if (file.Length >= minBytes)
                {
                    largest.Enqueue(file, file.Length);
                    // With maxResults 0 every file is removed straight away and the result is
                    // empty.
                    if (largest.Count > maxResults)
                    {
                        largest.Dequeue();
                    }
                }
            }

            progress?.Report(seen);
            // UnorderedItems has no order, so the result is sorted largest first here.
            return largest.UnorderedItems
                .Select(item => item.Element)
                .OrderByDescending(f => f.Length)
                .Select(f => new LargeFileInfo(f.FullName, f.Name, f.Length, f.LastWriteTime))
                .ToList();
        }, cancellationToken);

    /// <summary>重复文件组（空文件不计）；progress 为 0–1 的哈希进度。</summary>
    public Task<IReadOnlyList<DuplicateGroup>> FindDuplicatesAsync(
        string root, IProgress<double>? progress = null, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<DuplicateGroup>>(async () =>
        {
            // ToList walks the whole tree before any hashing; empty files and lengths seen only
            // once are dropped.
            var sameSizeGroups = Enumerate(root, cancellationToken)
                .Where(f => f.Length > 0)
                .GroupBy(f => f.Length)
                .Where(g => g.Count() > 1)
                .ToList();
            // Total bytes to hash: three 10 MB files of one length add 30 MB. With no groups the
            // loop never runs, so no division by zero happens.
            long total = sameSizeGroups.Sum(g => g.Key * g.Count()), done = 0;
            var groups = new List<DuplicateGroup>();

            foreach (var sameSize in sameSizeGroups)
            {
                var byHash = new Dictionary<string, List<string>>();
                foreach (var file in sameSize)
                {
                    try
                    {
                        var hash = await FileHashService.HashFileAsync(file.FullName, HashAlgorithmType.Sha256, cancellationToken);
                        // Creates the bucket on first sight of a digest; later files with the same
                        // digest join it.
                        byHash.TryAdd(hash, new List<string>());
                        byHash[hash].Add(file.FullName);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // 扫描期间被删或被占用的文件不参与比较。
                    }

                    // Counted even when hashing failed, so progress still reaches the total.
                    done += sameSize.Key;
                    progress?.Report((double)done / total);
                }

                // Only buckets with two or more paths are reported; all files in a group share the
                // length sameSize.Key.
                groups.AddRange(byHash.Values.Where(paths => paths.Count > 1).Select(paths => new DuplicateGroup(paths, sameSize.Key)));
            }

            progress?.Report(1);
            return groups;
        }, cancellationToken);

    private static IEnumerable<FileInfo> Enumerate(string root, CancellationToken cancellationToken)
    {
        // Recursion and inaccessible-entry handling come from SystemCommand.Recursive.
        foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", SystemCommand.Recursive))
        {
            // Checked between files, so cancelling during one large hash waits on HashFileAsync's
            // own token.
            cancellationToken.ThrowIfCancellationRequested();
            yield return file;
        }
    }
}

public sealed record LargeFileInfo(string FilePath, string FileName, long SizeBytes, DateTime LastModified);
