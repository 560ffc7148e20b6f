/*
 * Splits one chosen file into parts of a user-set size in MB, and merges a set of numbered parts
 * back into a file, then checks the result. A split goes through FileSplitterService, lists the
 * parts and reports the first 16 characters of the whole-file SHA-256. A merge orders the ".partN"
 * files by number, warns about gaps and writes a file named after the part name with its suffix
 * removed. It then recomputes SHA-256 and compares it with MasterSha256 from the manifest next to
 * that output. Each operation reserves quota before working, completes the reservation on success
 * and releases it on failure. _sourceFile is set by SetSourceFile for splitting, and _mergeParts
 * is set by LoadMergeParts for merging.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

/// <summary>
/// 文件切分与合并视图。
/// 切分：任意文件 → 按指定大小的分卷 + 清单（含整文件 SHA-256）。
/// 合并：选一组分卷 → 拼回原文件 → 回算 SHA-256 与清单比对，确认未损坏。
/// </summary>
public partial class FileSplitterView : UserControl
{
    /// <summary>
    /// Matches ".part" plus digits at the end of a path, ignoring case, and captures the number.
    /// For "a.zip.part003" the capture is 3, and removing the match leaves "a.zip".
    /// </summary>
    private static readonly Regex PartNumberRegex = new(@"\.part(\d+)$", RegexOptions.IgnoreCase);

    private readonly FileSplitterService _service = new();
    private readonly FileHashService _hashService = new();
    private readonly ProcessingHistoryStore _history = new();
    private string? _sourceFile;
    private List<string> _mergeParts = new();

    public FileSplitterView()
    {
        InitializeComponent();
        // The constructor already fills in a default, so SetSourceFile's empty-directory branch
        // only runs after the user clears the box.
        TxtOutputDir.Text = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "全能工具岛", "分卷");
    }

    /// <summary>
    /// A blank box falls back to the same Documents-based default.
    /// </summary>
    private string OutputDirectory =>
        string.IsNullOrWhiteSpace(TxtOutputDir.Text)
            ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "全能工具岛", "分卷")
            : TxtOutputDir.Text;

    // ===== 切分 =====

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void OnSplitDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;

        // Only the first dropped file that exists is used. The rest are ignored.
        var file = files.FirstOrDefault(File.Exists);
        if (file is not null) SetSourceFile(file);
    }

    private void OnPickSourceClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择需要切分的大文件"
        };
        if (dialog.ShowDialog() == true)
        {
            SetSourceFile(dialog.FileName);
        }
    }

    private void SetSourceFile(string path)
    {
        _sourceFile = path;
        TxtSourceFile.Text = path;

        long size = new FileInfo(path).Length;
        TxtSplitStatus.Text = $"已选择 {System.IO.Path.GetFileName(path)}（{FormatBytes(size)}）";

        // 输出目录为空时跟着源文件走：D:\...\资料\分卷
        if (string.IsNullOrWhiteSpace(TxtOutputDir.Text))
        {
            TxtOutputDir.Text = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(path) ?? "", "分卷");
        }
    }

    private void OnPickOutputClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择分卷输出目录"
        };
        if (dialog.ShowDialog() == true)
        {
            TxtOutputDir.Text = dialog.FolderName;
        }
    }

    private async void OnSplitClick(object sender, RoutedEventArgs e)
    {
        if (_sourceFile is null || !File.Exists(_sourceFile))
        {
            System.Windows.MessageBox.Show("请先选择源文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Parsed with the current culture, so the decimal separator follows the system locale.
        // Non-numeric, zero and negative values are rejected before any quota is reserved.
        if (!double.TryParse(TxtChunkMb.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double mb) || mb <= 0)
        {
            System.Windows.MessageBox.Show("分卷大小请填写大于 0 的数字（单位 MB）。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var splitReservation = QuotaGuard.TryBegin("file-splitter-merger", this);
        if (splitReservation is null) return;

        // Progress<T> posts its callbacks to the context where it was created, so the bar is
        // updated on the UI thread.
        var progress = new Progress<double>(p => SplitProgress.Value = p);
        // For example, 1.5 MB becomes 1.5 × 1024 × 1024 = 1572864 bytes. The cast drops any
        // fractional byte.
        long chunkBytes = (long)(mb * 1024 * 1024);

        TxtSplitStatus.Text = "正在切分…";
        try
        {
            var manifest = await _service.SplitFileAsync(
                new FileSplitConfig(_sourceFile, OutputDirectory, chunkBytes),
                progress);

            SplitHintPanel.Visibility = Visibility.Collapsed;
            GridParts.Visibility = Visibility.Visible;
            GridParts.ItemsSource = manifest.Parts
                .Select(p => new PartRow(p))
                .ToList();
            // The quota is consumed only if the split produced at least one part.
            if (manifest.TotalParts > 0) QuotaGuard.Complete(splitReservation);
            else QuotaGuard.Release(splitReservation);

            TxtSplitStatus.Text =
                $"切分完成：{manifest.TotalParts} 个分卷，合计 {FormatBytes(manifest.TotalSizeBytes)}，" +
                $"整文件 SHA-256 = {manifest.MasterSha256[..16]}…（清单已写入输出目录）";
            _history.Record("file-splitter-merger", "文件切分与合并", _sourceFile, OutputDirectory, true,
                $"{manifest.TotalParts} 个分卷");
        }
        catch (Exception ex)
        {
            QuotaGuard.Release(splitReservation);
            TxtSplitStatus.Text = "切分失败：" + ex.Message;
            // A failed split is still recorded, with no output path and the exception message as
            // the summary.
            _history.Record("file-splitter-merger", "文件切分与合并", _sourceFile, null, false, ex.Message);
        }
    }

    // ===== 合并 =====

    private void OnMergeDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;

        // Dropped paths that don't exist are filtered out before the part-name check.
        LoadMergeParts(files.Where(File.Exists));
    }

    private void OnPickPartsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择同一组的分卷文件",
            Multiselect = true,
            Filter = "分卷文件|*.part*|所有文件|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            LoadMergeParts(dialog.FileNames);
        }
    }

    private void LoadMergeParts(IEnumerable<string> paths)
    {
        // Names without a trailing part number are dropped. Sorting by the parsed number puts
        // part10 after part9, where a string sort would place it between part1 and part2.
        var sorted = paths
            .Where(p => PartNumberRegex.IsMatch(p))
            .OrderBy(p => int.Parse(PartNumberRegex.Match(p).Groups[1].Value, CultureInfo.InvariantCulture))
            .ToList();

        if (sorted.Count == 0)
        {
            System.Windows.MessageBox.Show("选中的文件里没有 .partNNN 分卷。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The list is replaced only when at least one part was found, so an invalid pick keeps the
        // previous selection.
        _mergeParts = sorted;
        MergeHintPanel.Visibility = Visibility.Collapsed;
        GridMergeParts.Visibility = Visibility.Visible;
        GridMergeParts.ItemsSource = sorted
            .Select((p, i) => new MergeRow(i + 1, p))
            .ToList();

        // The base name and the output folder come from the lowest-numbered part.
        string baseName = PartNumberRegex.Replace(System.IO.Path.GetFileName(sorted[0]), "");
        TxtMergeTarget.Text = $"待合并 {sorted.Count} 个分卷（{baseName}）";
        TxtMergeHint.Text = "输出目录：" + System.IO.Path.GetDirectoryName(sorted[0]);

        // 分卷连号检查：缺卷时直接提示，别等合并到一半才发现
        var numbers = sorted.Select(p => int.Parse(PartNumberRegex.Match(p).Groups[1].Value, CultureInfo.InvariantCulture)).ToList();
        // For parts 1, 2 and 4 the maximum is 4, and Range(1..4) minus {1,2,4} leaves [3], so part
        // 3 is reported missing. The merge is still allowed.
        var missing = Enumerable.Range(1, numbers.Max()).Except(numbers).ToList();
        if (missing.Count > 0)
        {
            TxtMergeHint.Text += " · ⚠ 缺少第 " + string.Join(", ", missing) + " 卷，合并结果会不完整";
        }

        BtnMerge.IsEnabled = true;
        TxtMergeStatus.Text = "已就绪，点击「合并并校验」";
    }

    private async void OnMergeClick(object sender, RoutedEventArgs e)
    {
        if (_mergeParts.Count == 0) return;

        string baseName = PartNumberRegex.Replace(System.IO.Path.GetFileName(_mergeParts[0]), "");
        // The merged file goes into the first part's folder, under the base name, e.g. "a.zip".
        string outputPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_mergeParts[0]) ?? "", baseName);

        if (File.Exists(outputPath))
        {
            // Declining the overwrite returns before any quota is reserved.
            if (System.Windows.MessageBox.Show($"目标文件已存在：\n{outputPath}\n\n覆盖它吗？", "覆盖确认",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }
        }

        var mergeReservation = QuotaGuard.TryBegin("file-splitter-merger", this);
        if (mergeReservation is null) return;

        var progress = new Progress<double>(p => MergeProgress.Value = p);
        TxtMergeStatus.Text = "正在合并…";
        try
        {
            await _service.MergeFilesAsync(_mergeParts, outputPath, progress);

            // The quota is consumed as soon as the merge succeeds, before verification starts.
            QuotaGuard.Complete(mergeReservation);
            MergeProgress.Value = 1;
            TxtMergeStatus.Text = "合并完成，正在校验 SHA-256…";

            // 整文件哈希回算，拿去和清单比对，答应用户「文件没损坏」。
            var hash = await _hashService.ComputeHashAsync(outputPath, HashAlgorithmType.Sha256);
            // There are three outcomes: no manifest means the merge is unverified, an equal hash
            // (compared case-insensitively) means it verified, and anything else is shown as a
            // mismatch with both hashes.
            string? expected = TryReadManifestHash(outputPath);

            if (expected is null)
            {
                TxtMergeStatus.Text = $"合并完成：{FormatBytes(hash.FileSizeBytes)} → {outputPath}\n" +
                                      $"输出 SHA-256 = {hash.HashString}（未找到清单，无法与原始哈希比对）";
            }
            else if (string.Equals(expected, hash.HashString, StringComparison.OrdinalIgnoreCase))
            {
                TxtMergeStatus.Text = $"合并完成且校验一致：{FormatBytes(hash.FileSizeBytes)} → {outputPath}\n" +
                                      $"SHA-256 = {hash.HashString}";
            }
            else
            {
                TxtMergeStatus.Text = $"⚠ 合并完成但校验不一致：\n输出 {hash.HashString}\n期望 {expected}\n" +
                                      $"请确认是否缺卷或分卷被改动。";
            }

            // Every outcome is recorded as a success. The summary only says whether a SHA-256
            // comparison took place.
            _history.Record("file-splitter-merger", "文件切分与合并", _mergeParts[0], outputPath, true,
                expected is null ? "未校验" : "SHA-256 校验");
        }
        catch (Exception ex)
        {
            QuotaGuard.Release(mergeReservation);
            TxtMergeStatus.Text = "合并失败：" + ex.Message;
            _history.Record("file-splitter-merger", "文件切分与合并", _mergeParts[0], null, false, ex.Message);
        }
    }

    /// <summary>合并产物旁边的清单里读原始 SHA-256，读不到（清单被删）就跳过比对。</summary>
    private static string? TryReadManifestHash(string mergedFilePath)
    {
        // Any read or parse error yields null, so it is treated the same as a missing manifest.
        try
        {
            string? dir = System.IO.Path.GetDirectoryName(mergedFilePath);
            if (string.IsNullOrEmpty(dir)) return null;

            // For "C:\d\a.zip" the manifest path is "C:\d\a.zip.split-manifest.json".
            string manifestPath = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(mergedFilePath) + ".split-manifest.json");
            if (!File.Exists(manifestPath)) return null;

            var json = File.ReadAllText(manifestPath);
            using var doc = JsonDocument.Parse(json);
            // A manifest without MasterSha256 also yields null.
            return doc.RootElement.TryGetProperty("MasterSha256", out var prop) ? prop.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses 1024-based steps: 1536 becomes "1.5 KB". Values below GB get one decimal place, and GB
    /// gets two.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        double kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:F1} KB";
        double mb = kb / 1024.0;
        if (mb < 1024) return $"{mb:F1} MB";
        double gb = mb / 1024.0;
        return $"{gb:F2} GB";
    }

    /// <summary>切分结果表格的行模型。</summary>
    private sealed class PartRow
    {
        public PartRow(SplitPartInfo info)
        {
            PartName = System.IO.Path.GetFileName(info.PartFilePath);
            SizeText = FormatBytes(info.PartSizeBytes);
            HashShort = info.ChecksumSha256;
        }

        public string PartName { get; }
        public string SizeText { get; }
        public string HashShort { get; }
    }

    /// <summary>合并分卷表格的行模型。</summary>
    private sealed class MergeRow
    {
        /// <summary>
        /// Index is the 1-based position in the sorted list, not the part number. With parts 1, 2
        /// and 4 the rows are numbered 1, 2 and 3. The size is read from disk when the row is
        /// created.
        /// </summary>
        public MergeRow(int index, string path)
        {
            Index = index;
            FileName = System.IO.Path.GetFileName(path);
            SizeText = FormatBytes(new FileInfo(path).Length);
            DirectoryName = System.IO.Path.GetDirectoryName(path) ?? "";
        }

        public int Index { get; }
        public string FileName { get; }
        public string SizeText { get; }
        public string DirectoryName { get; }
    }
}
