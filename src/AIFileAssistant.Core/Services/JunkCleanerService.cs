/*
 * Scans a fixed list of temporary and cache folders on the thread pool and lists files older than
 * two hours, each tagged with a category and safety level. Only items marked Safe start out
 * selected. Cleaning deletes the selected items one by one, skips any it cannot delete, and
 * returns the bytes actually freed. On non-Windows systems only the user temp folder is scanned.
 */
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 系统垃圾清理：扫描用户与系统临时目录（安全项）及崩溃转储、Windows 更新缓存（需复核），
/// 只列出超过 2 小时未修改的文件；清理时只删勾选项，被占用的文件跳过。
/// </summary>
public sealed class JunkCleanerService
{
    private static readonly TimeSpan MinimumAge = TimeSpan.FromHours(2);

    public Task<JunkScanSummary> ScanJunkAsync(IProgress<string>? progress = null) => Task.Run(() =>
    {
        // Files modified within the last two hours are left out, whatever their category.
        var cutoff = DateTime.UtcNow - MinimumAge;
        var items = new List<JunkItem>();
        // Folders are compared by normalised full path, case-insensitively on Windows, so the same
        // folder reached from two sources is scanned only once.
        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var (category, folder, safety) in Sources())
        {
            // The folder is recorded as seen before its existence is checked, and missing folders
            // are skipped without a progress message.
            if (!seen.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))) || !Directory.Exists(folder)) continue;
            progress?.Report($"正在扫描{category.GetTitle()}：{folder}");
            try
            {
                // Items start selected only when their source is Safe. Review-level items must be
                // selected by hand.
                items.AddRange(new DirectoryInfo(folder).EnumerateFiles("*", SystemCommand.Recursive)
                    .Where(f => f.LastWriteTimeUtc < cutoff)
                    .Select(f => new JunkItem(f.Name, f.FullName, f.Length, category, safety, safety == JunkSafetyLevel.Safe)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 读不了的目录不算垃圾来源。
            }
        }

        return new JunkScanSummary(items);
    });

    /// <summary>删除勾选的文件，返回实际释放的字节数。</summary>
    public Task<long> CleanItemsAsync(IReadOnlyList<JunkItem> items, IProgress<double>? progress = null) => Task.Run(() =>
    {
        long freed = 0;
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].IsSelected)
            {
                try
                {
                    var file = new FileInfo(items[i].Path);
                    if (file.Exists)
                    {
                        // The length is read before deleting, so `freed` only grows for files that
                        // were actually removed.
                        var size = file.Length;
                        file.Delete();
                        freed += size;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // 正在被占用或无权删除的文件跳过。
                }
            }

            // Progress advances for every item, selected or not. An empty list returns 0 without
            // reporting anything.
            progress?.Report((i + 1.0) / items.Count);
        }

        return freed;
    });

    private static IEnumerable<(JunkCategory, string, JunkSafetyLevel)> Sources()
    {
        yield return (JunkCategory.UserTemp, Path.GetTempPath(), JunkSafetyLevel.Safe);
        // Only the user temp folder applies outside Windows.
        if (!OperatingSystem.IsWindows()) yield break;

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return (JunkCategory.SystemTemp, Path.Combine(windows, "Temp"), JunkSafetyLevel.Safe);
        yield return (JunkCategory.CrashDumps,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"), JunkSafetyLevel.Review);
        yield return (JunkCategory.WindowsUpdateCache, Path.Combine(windows, "SoftwareDistribution", "Download"), JunkSafetyLevel.Review);
    }
}
