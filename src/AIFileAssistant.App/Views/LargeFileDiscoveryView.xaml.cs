/*
 * Lets the user pick a folder and asks DiskScannerService for files above a size threshold given
 * in MB. The results are listed in GridFiles, where selected rows can be revealed in Explorer,
 * copied as paths or sent to the Recycle Bin. _rows is a plain List, so the grid does not see
 * changes on its own. After each change, the code sets ItemsSource to null and back to redraw the
 * grid. Each scan cancels the previous CancellationTokenSource before creating a new one.
 * Completed scans and each recycled file are written to the processing history.
 */
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

/// <summary>
/// Windows 大文件发现面板：递归扫描用户选择的目录，找出超过设定体积的文件，
/// 支持定位到资源管理器、复制路径、移入回收站。
/// </summary>
public partial class LargeFileDiscoveryView : UserControl
{
    private readonly DiskScannerService _service = new();
    private readonly ProcessingHistoryStore _history = new();
    /// <summary>
    /// Not observable: after any change, the grid must be refreshed by resetting ItemsSource.
    /// </summary>
    private readonly List<FileRow> _rows = new();
    /// <summary>
    /// Token source of the most recent scan; replaced on every scan.
    /// </summary>
    private CancellationTokenSource? _cts;

    public LargeFileDiscoveryView()
    {
        InitializeComponent();
    }

    private void OnPickFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择要扫描的目录",
        };
        if (dialog.ShowDialog() == true)
        {
            TxtRootPath.Text = dialog.FolderName;
            TxtStatus.Text = "已选择目录，点「开始扫描」";
        }
    }

    private async void OnScanClick(object sender, RoutedEventArgs e)
    {
        // Trimmed first; Directory.Exists is false for both a missing folder and an empty string,
        // so one message covers both.
        var root = TxtRootPath.Text?.Trim();
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
        {
            MessageBox.Show("请先选择一个存在的目录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Parsed with the current culture, so the decimal separator follows the user's settings;
        // text that is not a number and negative values stop here, while 0 is accepted.
        if (!double.TryParse(TxtMinSizeMb.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var minMb) || minMb < 0)
        {
            MessageBox.Show("最小体积请填写不小于 0 的数字（单位 MB）。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Cancels the token of any earlier scan before creating a fresh source for this run.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        BtnScan.IsEnabled = false;
        TxtStatus.Text = "正在遍历目录…（大目录可能需要几分钟）";
        _rows.Clear();

        // N0 adds group separators to the running count, e.g. 12345 shows as "12,345" under an
        // English culture.
        var progress = new Progress<int>(count => TxtStatus.Text = $"已遍历 {count:N0} 个文件…");
        try
        {
            // Binary megabytes, truncated to whole bytes: 1.5 becomes 1,572,864 bytes.
            var minBytes = (long)(minMb * 1024 * 1024);
            var files = await _service.ScanLargeFilesAsync(root, minBytes, 500, progress, _cts.Token);
            _rows.AddRange(files.Select(f => new FileRow(f)));
            EmptyHintPanel.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            GridFiles.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Assigning the same List instance again would not count as a change, so clearing the
            // source first forces the grid to rebuild from _rows.
            GridFiles.ItemsSource = null;
            GridFiles.ItemsSource = _rows;
            var totalBytes = _rows.Sum(r => r.SizeBytes);
            TxtStatus.Text = _rows.Count == 0
                ? $"没有超过 {minMb:F0} MB 的文件"
                : $"发现 {_rows.Count} 个文件，合计 {FormatBytes(totalBytes)}";
            _history.Record("large-file-discovery", "磁盘大文件发现", root, null, true,
                $"{_rows.Count} 个文件 / {FormatBytes(totalBytes)}");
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

    private void OnRevealClick(object sender, RoutedEventArgs e)
    {
        // Uses SelectedItem, so with several rows selected only that one is revealed.
        if (GridFiles.SelectedItem is not FileRow row)
        {
            return;
        }

        if (!WindowsExplorerHelper.RevealInExplorer(row.FilePath))
        {
            TxtStatus.Text = "无法在资源管理器中定位该文件";
        }
    }

    private void OnCopyPathClick(object sender, RoutedEventArgs e)
    {
        // All selected rows are copied, one path per line.
        var paths = GridFiles.SelectedItems.Cast<FileRow>().Select(r => r.FilePath).ToList();
        if (paths.Count == 0)
        {
            return;
        }

        Clipboard.SetText(string.Join(Environment.NewLine, paths));
        TxtStatus.Text = $"已复制 {paths.Count} 条路径";
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var selected = GridFiles.SelectedItems.Cast<FileRow>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("请先选中要删除的文件（可多选）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var totalBytes = selected.Sum(r => r.SizeBytes);
        // The dialog names at most 8 files; for example, with 10 selected it lists 8 names and
        // then adds a line with the total of 10.
        var confirm = MessageBox.Show(
            $"将 {selected.Count} 个文件（合计 {FormatBytes(totalBytes)}）移到回收站？\n\n" +
            string.Join(Environment.NewLine, selected.Take(8).Select(r => "· " + r.FileName)) +
            (selected.Count > 8 ? $"{Environment.NewLine}… 等 {selected.Count} 个" : "") +
            "\n\n移入回收站后可随时还原。",
            "删除确认",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        int removedCount = 0;
        var failure = "";
        var removed = new List<FileRow>();
        // Files are deleted one at a time, so a failure does not stop the rest, and only files
        // that were actually deleted are collected in removed.
        foreach (var row in selected)
        {
            try
            {
                // With OnlyErrorDialogs, the shell shows only its error dialogs, and
                // SendToRecycleBin moves the file to the Recycle Bin instead of deleting it
                // permanently.
                FileSystem.DeleteFile(row.FilePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                removedCount++;
                removed.Add(row);
                _history.Record("large-file-discovery", "磁盘大文件发现", row.FilePath, null, true, "移入回收站");
            }
            catch (Exception ex)
            {
                // Overwritten on each failure, so when several files fail, the status line names
                // only the last one.
                failure = $"；删除 {row.FileName} 失败：{ex.Message}";
            }
        }

        // Only rows whose deletion succeeded leave the list; failed files stay visible.
        foreach (var row in removed)
        {
            _rows.Remove(row);
        }

        GridFiles.ItemsSource = null;
        GridFiles.ItemsSource = _rows;
        // The freed size is the sum of the deleted rows only, e.g. 3 selected with 1 failure
        // reports the two files that were recycled.
        TxtStatus.Text = $"已移入回收站 {removedCount} 个文件，释放 {FormatBytes(removed.Sum(r => r.SizeBytes))}{failure}";
    }

    /// <summary>
    /// Steps by 1024 per unit: 1024 gives "1.0 KB" and 1,073,741,824 gives "1.00 GB"; there is no
    /// special case for zero or negative sizes here.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:F1} KB";
        var mb = kb / 1024.0;
        if (mb < 1024) return $"{mb:F1} MB";
        var gb = mb / 1024.0;
        return $"{gb:F2} GB";
    }

    /// <summary>
    /// Display snapshot of one scanned file. The modification time uses a fixed year-month-day
    /// hour:minute pattern, and DirectoryName falls back to an empty string when the path has no
    /// parent directory.
    /// </summary>
    private sealed class FileRow
    {
        public FileRow(LargeFileInfo info)
        {
            FilePath = info.FilePath;
            FileName = info.FileName;
            SizeBytes = info.SizeBytes;
            SizeText = AIFileAssistant.App.Views.LargeFileDiscoveryView.FormatBytes(info.SizeBytes);
            ModifiedText = info.LastModified.ToString("yyyy-MM-dd HH:mm");
            DirectoryName = Path.GetDirectoryName(info.FilePath) ?? "";
        }

        public string FilePath { get; }
        public string FileName { get; }
        public long SizeBytes { get; }
        public string SizeText { get; }
        public string ModifiedText { get; }
        public string DirectoryName { get; }
    }
}
