/*
 * Shows live CPU, memory, disk and network figures plus a top-12 process list, and lets the user
 * end a selected process. The hardware summary is read once, in the constructor. A two-second
 * DispatcherTimer drives RefreshAsync; it starts on Loaded and when the view becomes visible
 * again, and stops on Unloaded or when the view is hidden. The _busy flag drops any tick or click
 * that arrives while an earlier refresh is still running. Each refresh fetches a snapshot, fills
 * the text blocks and rebuilds the process rows, and any exception goes to the status line.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using System.Linq;

namespace AIFileAssistant.App.Views;

public partial class SystemMonitorView : UserControl
{
    private readonly SystemMonitorService _service = new();
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Guards against overlapping refreshes. It is reset in finally, so a failed refresh does not
    /// block later ones.
    /// </summary>
    private bool _busy;

    public SystemMonitorView()
    {
        InitializeComponent();
        var hw = _service.FetchHardwareInfo();
        TxtMemoryDetail.ToolTip = null;
        TxtHardware.Text = $"{hw.OsVersion} · {hw.Architecture} · {hw.CpuName} · " +
                           $"物理内存 {FormatBytes(hw.TotalPhysicalMemoryBytes)}";

        // DispatcherTimer ticks on the UI thread, so RefreshAsync can touch controls directly and
        // _busy needs no locking.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += async (_, _) => await RefreshAsync();

        Loaded += async (_, _) =>
        {
            _timer.Start();
            await RefreshAsync();
        };
        Unloaded += (_, _) => _timer.Stop();
        IsVisibleChanged += (_, e) =>
        {
            // The timer only restarts once the view is loaded, so becoming visible before Loaded
            // does not start it early; Loaded starts it anyway.
            if (e.NewValue is true && IsLoaded) _timer.Start();
            else if (e.NewValue is false) _timer.Stop();
        };
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        // A manual refresh that overlaps a timer refresh is silently skipped by this check.
        if (_busy) return;
        _busy = true;
        try
        {
            var snap = await _service.FetchSnapshotAsync();

            // While CpuAvailable is false, the hint says that a value appears after the next
            // sample.
            TxtCpu.Text = snap.CpuAvailable ? $"{snap.CpuUsagePercent:F0}%" : "不可用";
            TxtCpuHint.Text = snap.CpuAvailable ? "kernel32 GetSystemTimes 实测" : "首次采样中，2 秒后出值";
            // A zero total is treated as a failed read rather than shown as 0%, and the same rule
            // applies to disk.
            TxtMemoryPercent.Text = snap.MemoryTotalBytes > 0 ? $"{snap.MemoryUsagePercent:F0}%" : "不可用";
            TxtMemoryDetail.Text = snap.MemoryTotalBytes > 0
                ? FormatBytes(snap.MemoryUsedBytes) + " / " + FormatBytes(snap.MemoryTotalBytes)
                : "读取物理内存失败";
            TxtDiskPercent.Text = snap.DiskTotalBytes > 0 ? $"{snap.DiskUsagePercent:F0}%" : "不可用";
            TxtDiskDetail.Text = snap.DiskTotalBytes > 0
                ? FormatBytes(snap.DiskUsedBytes) + " / " + FormatBytes(snap.DiskTotalBytes)
                : "读取磁盘失败";
            TxtNetDown.Text = "↓ " + FormatBytes(snap.NetworkDownloadSpeedBps) + "/s";
            TxtNetUp.Text = "↑ " + FormatBytes(snap.NetworkUploadSpeedBps) + "/s";

            // GetTopProcesses is synchronous and runs on the UI thread after the snapshot await.
            // The rows are rebuilt on every refresh, which may reset the grid's selection.
            var rows = _service.GetTopProcesses(12).Select(p => new ProcessRow(p)).ToList();
            GridProcesses.ItemsSource = rows;

            TxtUpdatedAt.Text = $"更新于 {snap.Timestamp:HH:mm:ss}";
            TxtStatus.Text = $"共 {rows.Count} 个进程（按内存排序）";
        }
        catch (System.Exception ex)
        {
            TxtStatus.Text = "采集失败：" + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private void OnKillClick(object sender, RoutedEventArgs e)
    {
        if (GridProcesses.SelectedItem is not ProcessRow row)
        {
            MessageBox.Show("请先选中一个进程。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"确定结束进程「{row.Name}」(PID {row.Id}) 吗？未保存的数据会丢失。",
                "结束进程", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The list is not refreshed here; an ended process disappears on the next tick.
        var ok = _service.TerminateProcess(row.Id);
        TxtStatus.Text = ok ? $"已结束进程 {row.Name} (PID {row.Id})" : $"结束 {row.Name} 失败：可能权限不足或进程已退出";
    }

    /// <summary>
    /// Uses binary units, dividing by 1024 at each step, and stops at GB. For example, 1,536 gives
    /// "1.5 KB" and 3,221,225,472 gives 3072 MB, then "3.00 GB". Zero and negative values give "0
    /// B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        const double kb = 1024;
        if (bytes < kb) return $"{bytes} B";
        var v = bytes / kb;
        if (v < kb) return $"{v:F1} KB";
        var v2 = v / kb;
        if (v2 < kb) return $"{v2:F1} MB";
        return $"{v2 / kb:F2} GB";
    }

    private sealed class ProcessRow
    {
        public ProcessRow(ProcessResourceInfo info)
        {
            Id = info.Id;
            Name = info.Name;
            WorkingSetBytes = FormatBytes(info.WorkingSetBytes);
            // Zero or negative CPU shows a dash instead of "0.0%"; the number uses the current
            // culture's decimal separator.
            CpuPercent = info.CpuPercent > 0 ? info.CpuPercent.ToString("F1", System.Globalization.CultureInfo.CurrentCulture) + "%" : "—";
            // Falls back to CompanyName when Description is blank.
            Description = string.IsNullOrWhiteSpace(info.Description) ? info.CompanyName : info.Description;
        }

        public int Id { get; }
        public string Name { get; }
        public string WorkingSetBytes { get; }
        public string CpuPercent { get; }
        public string Description { get; }
    }
}
