/*
 * Lets the user pick a folder, asks DiskScannerService for groups of duplicate files, and shows
 * those groups in a grid sorted by reclaimable bytes. Each group is wrapped in DuplicateGroupRow,
 * which orders paths by last write time, keeps the oldest and marks the rest as deletable. Purging
 * sends those copies to the Recycle Bin one by one, then rebuilds or drops the row depending on
 * how many files remain on disk. Both scans and deletions are recorded in the processing history,
 * and the purge button is enabled only while the selected row has copies to delete.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace AIFileAssistant.App.Views;

/// <summary>
/// 按体积粗筛 + 内容哈希的重复文件查重清理页：体积分桶 → 哈希校验
/// → 列出可一键回收站删除的重复副本（保留最早的一份）。
/// </summary>
public partial class DuplicateFinderView : UserControl
{
    private readonly DiskScannerService _service = new();
    private readonly ProcessingHistoryStore _history = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// A plain list does not notify the grid, so after every change the grid's ItemsSource is
    /// reset.
    /// </summary>
    private List<DuplicateGroupRow> _groups = new();

    public DuplicateFinderView()
    {
        InitializeComponent();
        GridGroups.SelectionChanged += (_, _) => UpdatePurgeButton();
    }

    private void OnPickFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择要查重的目录" };
        if (dialog.ShowDialog() == true)
        {
            TxtRootPath.Text = dialog.FolderName;
            TxtStatus.Text = "已选择目录，点「开始查重」";
        }
    }

    private async void OnScanClick(object sender, RoutedEventArgs e)
    {
        var root = TxtRootPath.Text?.Trim();
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
        {
            MessageBox.Show("请先选择一个存在的目录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Any earlier token is cancelled before a new one is created for this scan.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        BtnScan.IsEnabled = false;
        Progress.Value = 0;
        TxtStatus.Text = "正在按体积粗筛并计算哈希…（大目录会比较久）";

        var progress = new Progress<double>(value =>
        {
            // The bar value is clamped to 1, while the text shows the raw value as a percentage.
            Progress.Value = Math.Min(1, value);
            TxtStatus.Text = $"扫描中… {value:P0}";
        });

        try
        {
            var groups = await _service.FindDuplicatesAsync(root, progress, _cts.Token);
            _groups = groups.Select(g => new DuplicateGroupRow(g))
                .OrderByDescending(g => g.ReclaimBytes)
                .ToList();
            EmptyHintPanel.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            GridGroups.Visibility = _groups.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Setting the source to null first forces the grid to rebind even when the list
            // instance is unchanged.
            GridGroups.ItemsSource = null;
            GridGroups.ItemsSource = _groups;
            Progress.Value = 1;
            var totalReclaim = _groups.Sum(g => g.ReclaimBytes);
            TxtStatus.Text = _groups.Count == 0
                ? "没有发现重复文件（同体积文件内容均不相同）"
                : $"发现 {_groups.Count} 组重复，可释放 {FormatBytes(totalReclaim)}。选中一组后可删除多余的副本。";
            // A history entry is written even when no groups were found.
            _history.Record("disk-duplicate-finder", "磁盘重复文件清理", root, null, true,
                $"{_groups.Count} 组 / {FormatBytes(totalReclaim)}");
        }
        catch (OperationCanceledException)
        {
            TxtStatus.Text = "扫描已取消";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "扫描失败：" + ex.Message;
        }
        finally
        {
            BtnScan.IsEnabled = true;
        }
    }

    private void UpdatePurgeButton()
    {
        // When DuplicatePaths is null the lifted comparison is false, so the button stays
        // disabled.
        BtnPurge.IsEnabled = GridGroups.SelectedItem is DuplicateGroupRow g && g.DuplicatePaths?.Count > 0;
    }

    /// <summary>
    /// 在资源管理器中定位该组内的第一份文件。
    /// </summary>
    private void OnRevealClick(object sender, RoutedEventArgs e)
    {
        if (GridGroups.SelectedItem is not DuplicateGroupRow group)
        {
            return;
        }
        // This uses the group's first stored path, which may differ from the oldest copy that
        // purge keeps.
        if (!WindowsExplorerHelper.RevealInExplorer(group.Group.FilePaths[0]))
        {
            TxtStatus.Text = "无法在资源管理器中定位该文件";
        }
    }

    private void OnPurgeClick(object sender, RoutedEventArgs e)
    {
        if (GridGroups.SelectedItem is not DuplicateGroupRow group)
        {
            return;
        }
        var targets = group.DuplicatePaths;
        if (targets.Count == 0)
        {
            return;
        }

        // The preview shows at most six paths; with 9 targets it lists 6 followed by "… 等 9 个".
        var preview = string.Join(Environment.NewLine, targets.Take(6).Select(p => "· " + p));
        if (MessageBox.Show(
                $"将删除该组的 {targets.Count} 个副本（保留第一份）：\n\n" +
                preview + (targets.Count > 6 ? $"{Environment.NewLine}… 等 {targets.Count} 个" : "") +
                $"\n\n可释放 {FormatBytes(group.ReclaimBytes)}，删除后进入回收站，可随时还原。",
                "删除重复副本", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        int deleted = 0;
        long freed = 0;
        var failure = "";
        foreach (var path in targets)
        {
            try
            {
                // The size is read before deleting because the file is gone afterwards. If the
                // delete throws, its size is not added to freed.
                var size = new FileInfo(path).Length;
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                deleted++;
                freed += size;
            }
            catch (Exception ex)
            {
                // Each failure overwrites the previous one, so only the last failure is shown.
                TxtStatus.Text = failure = $"删除 {Path.GetFileName(path)} 失败：{ex.Message}";
            }
        }
        if (deleted > 0)
        {
            // Survivors are re-checked on disk. For example, a group of 3 with 2 deleted leaves 1,
            // and the row is removed; if one delete failed, 2 remain and the row is rebuilt from a
            // with-copy, which recomputes the kept file.
            var remaining = group.Group.FilePaths.Where(File.Exists).ToList();
            if (remaining.Count > 1) _groups[_groups.IndexOf(group)] = new DuplicateGroupRow(group.Group with { FilePaths = remaining });
            else _groups.Remove(group);
            GridGroups.ItemsSource = null;
            GridGroups.ItemsSource = _groups;
            UpdatePurgeButton();
            TxtStatus.Text = $"已移入回收站 {deleted} 个文件，释放 {FormatBytes(freed)}" + (failure == "" ? "" : "；" + failure);
            // The first target path is recorded as the location of the deletion.
            _history.Record("disk-duplicate-finder", "磁盘重复文件清理", targets[0], null, true,
                $"删除 {deleted} 个 / {FormatBytes(freed)}");
        }
    }

    private static string FormatBytes(long bytes)
    {
        // Zero or negative sizes show "0 B", and 1536 bytes gives "1.5 KB".
        if (bytes <= 0) return "0 B";
        if (bytes < 1024) return $"{bytes} B";
        double kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:F1} KB";
        double mb = kb / 1024.0;
        if (mb < 1024) return $"{mb:F1} MB";
        return $"{mb / 1024.0:F2} GB";
    }

    /// <summary>
    /// 网格行的显示包装：组原件 + 可删除的重复路径 + 预计回收字节。
    /// </summary>
    private sealed class DuplicateGroupRow
    {
        public DuplicateGroupRow(DuplicateGroup group)
        {
            Group = group;
            // 保留最早的一份，其余建议删除。
            var sorted = group.FilePaths.OrderBy(p => SafeLastWriteUtc(p)).ToList();
            // Every file except the oldest is proposed for deletion.
            DuplicatePaths = sorted.Skip(1).ToList();
            // Every file in a group has the same size, so 4 copies of 10 MB give 3 duplicates and
            // 30 MB reclaimable.
            ReclaimBytes = group.FileSizeBytes * DuplicatePaths.Count;
            SizeText = FormatBytes(group.FileSizeBytes);
            CountText = $"{group.FilePaths.Count} 份";
            ReclaimText = FormatBytes(ReclaimBytes);
            PathsText = string.Join("  |  ", sorted.Select(Path.GetFileName));
        }

        public DuplicateGroup Group { get; }
        public IReadOnlyList<string> DuplicatePaths { get; }
        public long ReclaimBytes { get; }
        public string SizeText { get; }
        public string CountText { get; }
        public string ReclaimText { get; }
        public string PathsText { get; }

        private static DateTime SafeLastWriteUtc(string path)
        {
            // A file whose time cannot be read sorts last. It is kept only when every read fails,
            // and then OrderBy's stable sort keeps the group's original order.
            try { return File.GetLastWriteTimeUtc(path); }
            catch { return DateTime.MaxValue; }
        }
    }
}
