/*
 * Runs the dashboard: a junk health check in two phases (scan, then clean) driven as a five-state
 * machine, a live system-resource snapshot, and a fixed list of starred tools. A single command
 * sends each click to HandleScanOrCleanActionAsync, which reads the current HealthScanState and
 * awaits JunkCleanerService to scan or to clean. The scan summary is stored so the next click
 * cleans exactly the items that scan found. Several display strings are computed from private byte
 * counters and the snapshot, so every change to those values also raises change notifications for
 * the strings that depend on them. The snapshot is fetched once at construction and again after
 * each successful clean.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.ViewModels
{
    /// <summary>
    /// Phases of the health check. Clicks during Scanning and Cleaning do nothing, because
    /// HandleScanOrCleanActionAsync has no case for those states.
    /// </summary>
    public enum HealthScanState
    {
        Idle,
        Scanning,
        Scanned,
        Cleaning,
        Cleaned
    }

    public class DashboardViewModel : ViewModelBase
    {
        private HealthScanState _scanState = HealthScanState.Idle;
        /// <summary>
        /// A new state re-raises all five IsXxx flags and ScanButtonText. They are computed from
        /// this value, and the view binds to them rather than to the enum.
        /// </summary>
        public HealthScanState ScanState
        {
            get => _scanState;
            set
            {
                if (SetProperty(ref _scanState, value))
                {
                    OnPropertyChanged(nameof(IsIdle));
                    OnPropertyChanged(nameof(IsScanning));
                    OnPropertyChanged(nameof(IsScanned));
                    OnPropertyChanged(nameof(IsCleaning));
                    OnPropertyChanged(nameof(IsCleaned));
                    OnPropertyChanged(nameof(ScanButtonText));
                }
            }
        }

        public bool IsIdle => ScanState == HealthScanState.Idle;
        public bool IsScanning => ScanState == HealthScanState.Scanning;
        public bool IsScanned => ScanState == HealthScanState.Scanned;
        public bool IsCleaning => ScanState == HealthScanState.Cleaning;
        public bool IsCleaned => ScanState == HealthScanState.Cleaned;

        /// <summary>
        /// Fraction from 0 to 1. A scan starts at 0.1, climbs in steps up to a cap of 0.9, and is
        /// set to 1.0 only when the scan returns.
        /// </summary>
        private double _scanProgress = 0;
        public double ScanProgress
        {
            get => _scanProgress;
            set => SetProperty(ref _scanProgress, value);
        }

        private string _scanStepText = "点击立即扫描，全面优化系统空间";
        public string ScanStepText
        {
            get => _scanStepText;
            set => SetProperty(ref _scanStepText, value);
        }

        /// <summary>
        /// Filled from the last scan summary. FormattedFreeableSize has no setter, so any code that
        /// changes this field must raise its notification by hand.
        /// </summary>
        private long _totalFreeableBytes = 0;
        public string FormattedFreeableSize => FormatBytes(_totalFreeableBytes);

        private long _cleanedBytes = 0;
        public string FormattedCleanedSize => FormatBytes(_cleanedBytes);

        /// <summary>
        /// Kept between clicks so the clean phase works on the items found by the scan before it.
        /// </summary>
        private JunkScanSummary? _lastScanSummary;

        public string ScanButtonText
        {
            get
            {
                // In the Scanned state the button shows the freeable total; for example,
                // 5,368,709,120 bytes appears as "(5.00 GB)".
                return ScanState switch
                {
                    HealthScanState.Idle => "开始全面体检",
                    HealthScanState.Scanning => "正在扫描中...",
                    HealthScanState.Scanned => $"立即清理 ({FormattedFreeableSize})",
                    HealthScanState.Cleaning => "正在深度释放...",
                    HealthScanState.Cleaned => "重新体检",
                    _ => "开始扫描"
                };
            }
        }

        private SystemResourceSnapshot? _snapshot;
        /// <summary>
        /// Each replacement re-notifies the four resource texts, because all of them read from this
        /// object.
        /// </summary>
        public SystemResourceSnapshot? Snapshot
        {
            get => _snapshot;
            set
            {
                if (SetProperty(ref _snapshot, value))
                {
                    OnPropertyChanged(nameof(CpuPercentText));
                    OnPropertyChanged(nameof(MemoryUsageText));
                    OnPropertyChanged(nameof(DiskUsageText));
                    OnPropertyChanged(nameof(NetworkSpeedText));
                }
            }
        }

        private SystemHardwareInfo? _hardwareInfo;
        public SystemHardwareInfo? HardwareInfo
        {
            get => _hardwareInfo;
            set => SetProperty(ref _hardwareInfo, value);
        }

        public string CpuPercentText
        {
            get
            {
                // A missing snapshot or an unavailable CPU reading shows a dash. Memory, disk and
                // network fall back to zero bytes instead, e.g. "0 B / 0 B".
                if (Snapshot == null) return "—";
                return Snapshot.CpuAvailable ? $"{Snapshot.CpuUsagePercent:F0}%" : "—";
            }
        }

        public string MemoryUsageText
        {
            get
            {
                long used = Snapshot?.MemoryUsedBytes ?? 0;
                long total = Snapshot?.MemoryTotalBytes ?? 0;
                return $"{FormatBytes(used)} / {FormatBytes(total)}";
            }
        }

        public string DiskUsageText
        {
            get
            {
                long used = Snapshot?.DiskUsedBytes ?? 0;
                long total = Snapshot?.DiskTotalBytes ?? 0;
                return $"{FormatBytes(used)} / {FormatBytes(total)}";
            }
        }

        public string NetworkSpeedText
        {
            get
            {
                long down = Snapshot?.NetworkDownloadSpeedBps ?? 0;
                long up = Snapshot?.NetworkUploadSpeedBps ?? 0;
                return $"↓ {FormatBytes(down)}/s\n↑ {FormatBytes(up)}/s";
            }
        }

        public ObservableCollection<ToolDefinition> StarredTools { get; } = new();

        public ICommand StartScanOrCleanCommand { get; }

        private readonly SystemMonitorService _monitorService = new();
        private readonly JunkCleanerService _junkService = new();

        public DashboardViewModel()
        {
            // The async lambda lets RelayCommand start the handler. Failures of the scan and clean
            // calls are caught inside the handler itself.
            StartScanOrCleanCommand = new RelayCommand(async () => await HandleScanOrCleanActionAsync());

            var starredIds = new[] { 
                "win-system-monitor", "win-junk-cleaner", 
                "batch-rename", "file-hash", "large-file-discovery", "text-encoding" 
            };

            // Ids that FindById does not resolve are skipped, so the starred list keeps only known
            // tools, in the listed order.
            foreach (var id in starredIds)
            {
                var tool = ToolDefinition.FindById(id);
                if (tool != null) StarredTools.Add(tool);
            }

            // Assigned to the field rather than the property, so no change notification is raised
            // here.
            _hardwareInfo = _monitorService.FetchHardwareInfo();

            // Started without awaiting so the constructor does not wait. The snapshot arrives
            // later through the Snapshot setter.
            _ = RefreshPulseAsync();
        }

        /// <summary>
        /// Any failure while fetching is swallowed, and the previous snapshot (or null) stays in
        /// place.
        /// </summary>
        public async Task RefreshPulseAsync()
        {
            try
            {
                Snapshot = await _monitorService.FetchSnapshotAsync();
            }
            catch
            {
            }
        }

        private async Task HandleScanOrCleanActionAsync()
        {
            switch (ScanState)
            {
                case HealthScanState.Idle:
                case HealthScanState.Cleaned:
                    ScanState = HealthScanState.Scanning;
                    ScanProgress = 0.1;
                    ScanStepText = "正在初始化扫描引擎...";

                    // Progress<T> created here posts each reported step back to the captured
                    // context before the bound properties are set. Each step adds 0.15 up to the
                    // cap: 0.1 → 0.25 → 0.4 → 0.55 → 0.7 → 0.85 → 0.9.
                    var scanProgress = new Progress<string>(step =>
                    {
                        ScanStepText = step;
                        ScanProgress = Math.Min(0.9, ScanProgress + 0.15);
                    });

                    try
                    {
                        var summary = await _junkService.ScanJunkAsync(scanProgress);
                        _lastScanSummary = summary;
                        _totalFreeableBytes = _lastScanSummary.TotalFreeableBytes;
                        // Raised explicitly because FormattedFreeableSize reads the field
                        // directly.
                        OnPropertyChanged(nameof(FormattedFreeableSize));
                        
                        ScanProgress = 1.0;
                        ScanStepText = $"扫描完成，共发现 {FormatBytes(_totalFreeableBytes)} 空间可释放";
                        // The state is set last, so ScanButtonText is recomputed with the new
                        // freeable size already stored.
                        ScanState = HealthScanState.Scanned;
                    }
                    catch (Exception ex)
                    {
                        ScanStepText = $"扫描遇到错误: {ex.Message}";
                        // A failed scan goes back to Idle and puts the error message in the step
                        // text.
                        ScanState = HealthScanState.Idle;
                    }
                    break;

                case HealthScanState.Scanned:
                    // With nothing to clean, the state jumps straight to Cleaned, so the next
                    // click starts a fresh scan.
                    if (_lastScanSummary == null || _lastScanSummary.Items.Count == 0)
                    {
                        ScanState = HealthScanState.Cleaned;
                        return;
                    }

                    ScanState = HealthScanState.Cleaning;
                    ScanProgress = 0.1;
                    ScanStepText = "正在安全清理选中的缓存与垃圾项...";

                    var cleanProgress = new Progress<double>(p =>
                    {
                        ScanProgress = p;
                    });

                    try
                    {
                        long freedBytes = await _junkService.CleanItemsAsync(_lastScanSummary.Items, cleanProgress);
                        _cleanedBytes = freedBytes;
                        OnPropertyChanged(nameof(FormattedCleanedSize));

                        ScanProgress = 1.0;
                        ScanStepText = $"深度优化完毕，已为您释放 {FormattedCleanedSize} 存储空间！";
                        ScanState = HealthScanState.Cleaned;
                        
                        // Refreshed after cleaning so the disk figures show the freed space.
                        await RefreshPulseAsync();
                    }
                    catch (Exception ex)
                    {
                        ScanStepText = $"清理异常: {ex.Message}";
                        // A failed clean also goes back to Idle, not Scanned, so the next click
                        // rescans instead of cleaning the old summary again.
                        ScanState = HealthScanState.Idle;
                    }
                    break;
            }
        }

        /// <summary>
        /// Uses 1024-based steps: 1536 gives "1.5 KB" and 1,048,576 gives "1.0 MB". Any value under
        /// 1024, including a negative one, is printed as plain bytes.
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
    }
}
