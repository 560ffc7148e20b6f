/*
 * Keeps a newest-first list of processing records in a single JSON file, capped at MaxRecords.
 * Record reads the whole file, puts the new entry at the front, trims the list and rewrites the
 * file. Clear writes an empty list. Every read and write goes through one static lock that all
 * instances share. Failures never throw: an unreadable file reads as empty, and a failed write is
 * dropped.
 */
using System.Text.Json;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 最近处理记录。只记工具、文件名与结果，从不保存文件内容；按时间倒序保留最近 200 条，
/// 存为本机应用数据目录下的 JSON。
/// </summary>
public sealed class ProcessingHistoryStore
{
    public const int MaxRecords = 200;

    /// <summary>
    /// Static, so two store instances in the same process cannot interleave a read-modify-write of
    /// the file, even when they point at different paths.
    /// </summary>
    private static readonly object FileLock = new();
    private readonly string _filePath;

    public ProcessingHistoryStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolverse", "history.json");
    }

    public void Record(string toolId, string toolTitle, string inputPath, string? outputPath, bool success, string note)
    {
        lock (FileLock)
        {
            // Load takes the same lock again, which does not block because Monitor locks are
            // reentrant on the same thread.
            var records = Load().ToList();
            records.Insert(0, new ProcessedItemRecord(toolId, toolTitle, inputPath, outputPath, success, note, DateTime.Now));
            // Taking after the insert drops the oldest entry. With 200 stored, the new record
            // becomes index 0 and the former last record is discarded.
            Save(records.Take(MaxRecords).ToList());
        }
    }

    /// <summary>读出全部记录，最新的在前；没有或读不出时为空。</summary>
    public IReadOnlyList<ProcessedItemRecord> Load()
    {
        lock (FileLock)
        {
            try
            {
                return JsonSerializer.Deserialize<List<ProcessedItemRecord>>(File.ReadAllText(_filePath)) ?? new();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return Array.Empty<ProcessedItemRecord>();
            }
        }
    }

    public void Clear()
    {
        lock (FileLock)
        {
            Save(new List<ProcessedItemRecord>());
        }
    }

    private void Save(List<ProcessedItemRecord> records)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(records));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 记录只是辅助信息，写不进去不影响处理结果。
        }
    }
}
