/*
 * Splits one source file into numbered part files plus a JSON manifest, and joins parts back in
 * the order it is given. The split reads the source as a single stream. Each part's bytes pass
 * through CopyAsync, whose callback feeds a per-part SHA-256, a running whole-file SHA-256 and the
 * shared byte counter that ends the split loop. The merge checks that every part exists before it
 * truncates the output, then streams the parts one after another.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 把文件切成 <c>&lt;文件名&gt;.part001</c>、<c>.part002</c>… 并在旁边写下含整文件 SHA-256 的清单；按顺序拼回分卷。
/// </summary>
public sealed class FileSplitterService
{
    /// <summary>
    /// 1 MiB. It sets the FileStream buffer size and is also the largest single read that CopyAsync
    /// makes.
    /// </summary>
    private const int BufferSize = 1 << 20;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task<SplitManifest> SplitFileAsync(FileSplitConfig config, IProgress<double>? progress = null)
    {
        if (config.ChunkBytes <= 0)
        {
            throw new ArgumentException("分卷大小必须大于 0。");
        }

        Directory.CreateDirectory(config.OutputDirectory);
        var name = Path.GetFileName(config.SourcePath);
        await using var source = OpenRead(config.SourcePath);
        long total = source.Length, done = 0;
        using var master = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var parts = new List<SplitPartInfo>();

        // `done` only advances inside the copy callback, so the loop ends once every source byte
        // has been copied. An empty source gives no parts and a manifest whose part count is zero,
        // and progress is never reported.
        while (done < total)
        {
            // D3 pads the number to at least three digits: part001, part012. A thousandth part
            // would be named part1000.
            var partPath = Path.Combine(config.OutputDirectory, $"{name}.part{parts.Count + 1:D3}");
            // Example: a 2.5 MiB file with 1 MiB chunks gives parts of 1 MiB, 1 MiB and 0.5 MiB.
            var partSize = Math.Min(config.ChunkBytes, total - done);
            using var partHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var part = OpenWrite(partPath))
            {
                await CopyAsync(source, part, partSize, (buffer, count) =>
                {
                    master.AppendData(buffer, 0, count);
                    partHash.AppendData(buffer, 0, count);
                    done += count;
                    progress?.Report((double)done / total);
                });
            }

            parts.Add(new SplitPartInfo(partPath, partSize, Convert.ToHexStringLower(partHash.GetHashAndReset())));
        }

        // `master` received every byte in source order, so its hash equals the SHA-256 of the
        // whole source file.
        var manifest = new SplitManifest(name, total, parts.Count, Convert.ToHexStringLower(master.GetHashAndReset()), parts);
        await File.WriteAllTextAsync(
            Path.Combine(config.OutputDirectory, name + ".split-manifest.json"),
            JsonSerializer.Serialize(manifest, JsonOptions));
        return manifest;
    }

    /// <summary>按给定顺序把分卷拼成 outputPath（已存在则覆盖）。</summary>
    public async Task MergeFilesAsync(IReadOnlyList<string> partPaths, string outputPath, IProgress<double>? progress = null)
    {
        // All parts are checked before OpenWrite, so a missing part leaves any existing output
        // file untouched.
        var missing = partPaths.FirstOrDefault(p => !File.Exists(p));
        if (missing is not null)
        {
            throw new FileNotFoundException($"找不到分卷：{missing}", missing);
        }

        // The sum of the part lengths is the progress denominator. When every part is empty, no
        // chunk callback runs, so nothing is divided by zero.
        long total = partPaths.Sum(p => new FileInfo(p).Length), done = 0;
        await using var output = OpenWrite(outputPath);
        foreach (var path in partPaths)
        {
            await using var part = OpenRead(path);
            await CopyAsync(part, output, part.Length, (_, count) => progress?.Report((double)(done += count) / total));
        }
    }

    private static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);

    private static FileStream OpenWrite(string path) =>
        new(path, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);

    private static async Task CopyAsync(Stream from, Stream to, long count, Action<byte[], int> onChunk)
    {
        var buffer = new byte[BufferSize];
        while (count > 0)
        {
            // Capping the read at the remaining count keeps it from consuming bytes that belong to
            // the next part of the shared source stream.
            var read = await from.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)));
            // A zero-byte read before `count` is exhausted means the stream ended earlier than its
            // length promised.
            if (read == 0)
            {
                throw new EndOfStreamException("文件在处理过程中被改动，读取提前结束。");
            }

            await to.WriteAsync(buffer.AsMemory(0, read));
            // The callback runs after the write, so hashes and progress only count bytes that have
            // already been written.
            onChunk(buffer, read);
            count -= read;
        }
    }
}
