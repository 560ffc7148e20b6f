/*
 * Models for junk scanning. Each item has a category and a safety level, and the summary totals
 * the same item list in three ways.
 */
namespace AIFileAssistant.Core.Models;

public enum JunkSafetyLevel
{
    Safe,
    Review,
}

public enum JunkCategory
{
    UserTemp,
    SystemTemp,
    CrashDumps,
    WindowsUpdateCache,
}

public static class JunkCategoryExtensions
{
    /// <summary>
    /// Values outside the four listed categories fall back to the enum name.
    /// </summary>
    public static string GetTitle(this JunkCategory category) => category switch
    {
        JunkCategory.UserTemp => "用户临时文件",
        JunkCategory.SystemTemp => "系统临时文件",
        JunkCategory.CrashDumps => "程序崩溃转储",
        JunkCategory.WindowsUpdateCache => "Windows 更新缓存",
        _ => category.ToString(),
    };
}

/// <summary>一个可清理的文件；安全项默认勾选，需复核的默认不勾选。</summary>
public sealed record JunkItem(string Name, string Path, long SizeBytes, JunkCategory Category, JunkSafetyLevel SafetyLevel, bool IsSelected);

public sealed record JunkScanSummary(IReadOnlyList<JunkItem> Items)
{
    /// <summary>清理会释放的空间：只算勾选的条目。</summary>
    public long TotalFreeableBytes => Items.Where(i => i.IsSelected).Sum(i => i.SizeBytes);

    /// <summary>
    /// Counts every Safe item whether or not it is selected, unlike TotalFreeableBytes.
    /// </summary>
    public long SafeToCleanBytes => Items.Where(i => i.SafetyLevel == JunkSafetyLevel.Safe).Sum(i => i.SizeBytes);

    public long ReviewNeededBytes => Items.Where(i => i.SafetyLevel == JunkSafetyLevel.Review).Sum(i => i.SizeBytes);
}
