/*
 * Drives a WPF panel that asks JunkCleanerService for a scan, lists the largest found items in a
 * grid with Safe items pre-ticked, and deletes whichever rows are still ticked when the user
 * confirms. The scan handler stores the summary in _lastSummary and refills the shared _rows
 * collection. The clean handler reads the ticked rows from that same collection, so cleaning works
 * on what the last scan produced. Before deleting, it takes a QuotaGuard reservation. It completes
 * the reservation when bytes were freed and releases it otherwise, and it records the run in the
 * processing history.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

/// <summary>
/// Windows 系统垃圾清理面板：扫描用户临时目录等已知安全垃圾并按勾选批量删除。
/// </summary>
public partial class JunkCleanerView : UserControl
{
    private readonly JunkCleanerService _service = new();
    private readonly ProcessingHistoryStore _history = new();
    /// <summary>
    /// Bound to GridItems and reused across scans; since it is observable, rows removed after a
    /// clean disappear from the grid without reassigning ItemsSource.
    /// </summary>
    private readonly ObservableCollection<JunkRow> _rows = new();
    /// <summary>
    /// Kept after the scan so the clean handler can quote the last scan's item count in
    /// TxtScanHint.
    /// </summary>
    private JunkScanSummary? _lastSummary;

    public JunkCleanerView()
    {
        InitializeComponent();
    }

    private async void OnScanClick(object sender, RoutedEventArgs e)
    {
        BtnScan.IsEnabled = false;
        Progress.Value = 0;
        TxtStatus.Text = "正在扫描…";
        // Each report bumps the bar by 0.08 but caps it at 0.9, e.g. after 12 reports the bar
        // stays at 0.9 until the finished scan sets it to 1.0.
        var progress = new Progress<string>(text =>
        {
            TxtStatus.Text = text;
            Progress.Value = Math.Min(0.9, Progress.Value + 0.08);
        });

        try
        {
            var summary = await _service.ScanJunkAsync(progress);
            _lastSummary = summary;
            _rows.Clear();
            // Only the 600 largest items become rows, while TxtScanHint below totals every item in
            // the summary, so with more than 600 items the two texts describe different sets.
            foreach (var item in summary.Items.OrderByDescending(i => i.SizeBytes).Take(600))
            {
                // Items with Safe safety level start ticked; all other items must be ticked by
                // hand before they are cleaned.
                _rows.Add(new JunkRow(item, item.SafetyLevel == JunkSafetyLevel.Safe));
            }

            GridItems.ItemsSource = _rows;
            EmptyHintPanel.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            GridItems.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            BtnClean.IsEnabled = _rows.Count > 0;
            Progress.Value = 1.0;
            // Right after a scan, the ticked rows are exactly the Safe rows, so this is the Safe
            // total among the rows shown.
            var safe = _rows.Where(r => r.IsSelected).Sum(r => r.SizeBytes);
            TxtStatus.Text = _rows.Count == 0
                ? "没有发现可清理项（临时文件需超过 2 小时未修改才会被列入）"
                : $"共 {_rows.Count} 项，可安全清理 {FormatBytes(safe)}；" +
                  $"另有 {_rows.Count(r => !r.IsSelected)} 项需复核（默认未勾选）";
            TxtScanHint.Text = $"{_lastSummary.Items.Count} 个条目 · 安全项 {FormatBytes(_lastSummary.SafeToCleanBytes)} · " +
                               $"待复核 {FormatBytes(_lastSummary.ReviewNeededBytes)}";
        }
        catch (Exception ex)
        {
            // On failure, the rows and the clean button keep the state from the previous scan.
            TxtStatus.Text = "扫描失败：" + ex.Message;
        }
        finally
        {
            BtnScan.IsEnabled = true;
        }
    }

    private async void OnCleanClick(object sender, RoutedEventArgs e)
    {
        // Copied to a list so the later loop can remove these rows from _rows without enumerating
        // a live query over it.
        var selected = _rows.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("没有勾选任何项目。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var totalBytes = selected.Sum(r => r.SizeBytes);
        // Counts ticked rows that are not Safe; it is used only to add a warning line to the
        // confirmation.
        var unsafeCount = selected.Count(r => !r.IsSafeToClean);
        var confirm = MessageBox.Show(
            $"将删除 {selected.Count} 个文件（{FormatBytes(totalBytes)}）" +
            (unsafeCount > 0 ? $"\n其中 {unsafeCount} 项属于「需复核」类别。" : "") +
            "\n\n临时文件删除不可撤销，正在被占用的文件会自动跳过。",
            "清理确认",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK) return;

        // A null reservation ends the click here, before any UI state is changed.
        var reservation = QuotaGuard.TryBegin("win-junk-cleaner", this);
        if (reservation is null)
        {
            return;
        }

        BtnClean.IsEnabled = false;
        var progress = new Progress<double>(p => Progress.Value = p);
        TxtStatus.Text = "正在清理…";

        try
        {
            // ToModel copies each row's current tick into its JunkItem, so the service receives
            // items with IsSelected set.
            var freed = await _service.CleanItemsAsync(selected.Select(r => r.ToModel()).ToList(), progress);
            // Every submitted row is removed, whatever the service did with the individual files,
            // so a rescan is needed to list anything left behind.
            foreach (var row in selected)
            {
                _rows.Remove(row);
            }

            BtnClean.IsEnabled = _rows.Count > 0;
            Progress.Value = 1.0;
            // The quota is consumed only when something was freed; a run that frees 0 bytes gives
            // the reservation back.
            if (freed > 0)
            {
                QuotaGuard.Complete(reservation);
            }
            else
            {
                QuotaGuard.Release(reservation);
            }
            TxtStatus.Text = "清理完成，释放 " + FormatBytes(freed);
            _history.Record("win-junk-cleaner", "系统垃圾清理", "系统临时目录", null, true, "释放 " + FormatBytes(freed));
            if (_lastSummary is not null)
            {
                TxtScanHint.Text = $"上次扫描 {_lastSummary.Items.Count} 项；本次清理 {selected.Count} 项";
            }
        }
        catch (Exception ex)
        {
            // The reservation is released and the button re-enabled; the rows stay, so the same
            // selection can be retried.
            QuotaGuard.Release(reservation);
            TxtStatus.Text = "清理失败：" + ex.Message;
            BtnClean.IsEnabled = true;
        }
    }

    /// <summary>
    /// Steps by 1024 per unit: 1536 gives "1.5 KB" and 5,242,880 gives "5.0 MB"; zero and negative
    /// values both print "0 B". JunkRow also calls it to build SizeText.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        if (bytes < 1024L) return $"{bytes} B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:F1} KB";
        var mb = kb / 1024.0;
        if (mb < 1024) return $"{mb:F1} MB";
        return $"{mb / 1024.0:F2} GB";
    }

    /// <summary>
    /// Grid row around one JunkItem; all display strings are fixed in the constructor. Only
    /// IsSelected can change, and it raises PropertyChanged so a bound checkbox and the code
    /// reading _rows see the same value.
    /// </summary>
    private sealed class JunkRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public JunkRow(JunkItem item, bool selected)
        {
            Item = item;
            _isSelected = selected;
            Name = item.Name;
            Path = item.Path;
            SizeBytes = item.SizeBytes;
            SizeText = AIFileAssistant.App.Views.JunkCleanerView.FormatBytes(item.SizeBytes);
            CategoryText = item.Category.GetTitle();
            SafetyText = item.SafetyLevel == JunkSafetyLevel.Safe ? "可安全清理" : "需复核";
            IsSafeToClean = item.SafetyLevel == JunkSafetyLevel.Safe;
        }

        public JunkItem Item { get; }
        public string Name { get; }
        public string Path { get; }
        public long SizeBytes { get; }
        public string SizeText { get; }
        public string CategoryText { get; }
        public string SafetyText { get; }
        public bool IsSafeToClean { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // No event is raised when the value is unchanged.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>
        /// Non-destructive copy: the stored Item keeps its original flag, and the returned copy
        /// carries the current tick.
        /// </summary>
        public JunkItem ToModel() => Item with { IsSelected = IsSelected };

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
