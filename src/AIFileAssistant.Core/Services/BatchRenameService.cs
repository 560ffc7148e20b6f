/*
 * Renames in two steps: GeneratePreview works out every target path and flags conflicts, and
 * ExecuteRename then acts only on the unflagged preview items. Names come from NewName, which
 * picks the scheme from the mode, optionally adds the modification date and keeps the extension.
 * Conflict checks ignore case.
 */
using System.Text.RegularExpressions;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 批量重命名：按序号、前缀、删除查找文本或删除正则匹配生成新名字（扩展名保留），可附加文件修改日期。
/// 目标已存在、与其他项同名或含非法字符的项标为冲突，执行时跳过。
/// </summary>
public sealed class BatchRenameService
{
    public IReadOnlyList<BatchRenamePreviewItem> GeneratePreview(IReadOnlyList<string> files, BatchRenameConfiguration config)
    {
        // The list position decides the sequence number, so the order of the input list matters.
        var names = files.Select((file, index) => NewName(file, index, config)).ToList();
        // Targets stay in the same folder as their source.
        var targets = files.Select((file, index) => Path.Combine(Path.GetDirectoryName(file) ?? "", names[index])).ToList();
        // Counts each target ignoring case: two files in one folder that both become a.txt are
        // both flagged.
        var counts = targets.CountBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);

        // Path.Exists is also true when a name is unchanged, so such items are flagged and
        // skipped.
        return files.Select((file, index) => new BatchRenamePreviewItem(
                file,
                targets[index],
                counts[targets[index]] > 1
                || Path.Exists(targets[index])
                || names[index].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            .ToList();
    }

    /// <summary>写出无冲突的项：createCopies 为 true 时在原文件旁生成改名副本、保留原文件，否则直接改名。返回成功个数。</summary>
    public int ExecuteRename(IReadOnlyList<BatchRenamePreviewItem> items, bool createCopies)
    {
        var done = 0;
        // Flags date from preview time; problems that appear later surface as exceptions below.
        foreach (var item in items.Where(i => !i.HasConflict))
        {
            try
            {
                if (createCopies)
                {
                    // Copy without overwrite throws IOException if the target has appeared since
                    // the preview.
                    File.Copy(item.OriginalPath, item.TargetPath);
                }
                else
                {
                    // Move without overwrite behaves the same way.
                    File.Move(item.OriginalPath, item.TargetPath);
                }

                done++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 预览之后才出现的同名文件或被占用的文件：跳过，不计入成功数。
            }
        }

        return done;
    }

    private static string NewName(string file, int index, BatchRenameConfiguration config)
    {
        var stem = Path.GetFileNameWithoutExtension(file);
        var name = config.Mode switch
        {
            BatchRenameMode.Sequence => config.Prefix + (config.StartAt + index).ToString("D" + config.Digits),
            BatchRenameMode.PrefixSuffix => config.PrefixText + stem,
            BatchRenameMode.FindReplace => config.FindText.Length == 0 ? stem : stem.Replace(config.FindText, ""),
            _ => RemoveMatches(stem, config.RegexPattern)
        };
        if (config.IncludeDate)
        {
            // Local last-write time appended as an underscore and eight digits (year, month, day).
            name += File.GetLastWriteTime(file).ToString("_yyyyMMdd");
        }

        // The original extension, dot included, is kept; a file with no extension gets none.
        return name + Path.GetExtension(file);
    }

    /// <summary>去掉正则的全部匹配；正则还没写完整（输入中）时名字不变。</summary>
    private static string RemoveMatches(string stem, string pattern)
    {
        try
        {
            // A null pattern throws ArgumentNullException, a subclass of ArgumentException, so it
            // also returns the stem unchanged.
            return Regex.Replace(stem, pattern, "");
        }
        catch (ArgumentException)
        {
            return stem;
        }
    }
}
