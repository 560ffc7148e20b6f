/*
 * Collects image files into an observable queue from drag-and-drop or a file dialog, then hands
 * all their paths, an output folder and the chosen filter mode to a batch service running on a
 * background thread. Progress reports return to the UI thread through a Progress callback and
 * update the matching queue item, and each item notifies its bound list row through
 * INotifyPropertyChanged. A quota reservation is taken before a run and is either completed, when
 * at least one image succeeds, or released in the finally block. While a batch is in flight, the
 * _isRunning flag blocks enqueueing, clearing and a second start.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.DocumentScan;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using Microsoft.Win32;
using UserControl = System.Windows.Controls.UserControl;

namespace AIFileAssistant.App.Views;

/// <summary>
/// 并行批量扫描纠偏视图：拖入多张照片，批量执行「边框识别 → 透视矫正 → 文档增强」。
/// </summary>
public partial class DocumentScanCorrectionView : UserControl
{
    /// <summary>
    /// Bound to QueueList in the constructor. InputPath is kept unique ignoring case, which the
    /// case-insensitive dictionary built in OnStartClick relies on, because ToDictionary throws on
    /// a duplicate key.
    /// </summary>
    private readonly ObservableCollection<QueueItem> _queue = new();
    private readonly DocumentScanBatchService _service = new();
    private bool _isRunning;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set from the output path of each successful result. OnOpenOutputClick opens it only if the
    /// folder still exists.
    /// </summary>
    private string? _lastOutputDir;

    public DocumentScanCorrectionView()
    {
        InitializeComponent();
        QueueList.ItemsSource = _queue;
    }

    /// <summary>
    /// Sizes use binary units: non-positive shows "-", 512000 bytes gives "500 KB", and 5242880
    /// bytes gives "5.0 MB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        <= 0 => "-",
        < 1024 * 1024 => $"{bytes / 1024.0:F0} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
    };

    private void OnImageDragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the Copy effect; any other data leaves the default effect in place.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void OnImageDrop(object sender, DragEventArgs e)
    {
        // Folders and unsupported files in the drop are filtered out by Enqueue.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] drops)
        {
            Enqueue(drops);
        }
    }

    private void OnAddFilesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择需要纠偏的扫描照片",
            Multiselect = true,
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|所有文件|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            Enqueue(dialog.FileNames);
        }
    }

    private void OnPickOutputClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择纠偏结果输出目录" };
        if (dialog.ShowDialog() == true)
        {
            TxtOutputDir.Text = dialog.FolderName;
        }
    }

    private void Enqueue(IEnumerable<string> files)
    {
        // The queue is frozen during a run because OnStartClick works from snapshots of it.
        if (_isRunning) return;
        int added = 0;
        foreach (var path in files)
        {
            // Missing files and paths rejected by IsSupported are skipped silently.
            if (!File.Exists(path) || !DocumentScanBatchService.IsSupported(path))
            {
                continue;
            }
            if (_queue.Any(q => string.Equals(q.InputPath, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            _queue.Add(new QueueItem
            {
                InputPath = path,
                InputBytes = new FileInfo(path).Length
            });
            added++;
        }
        EmptyHintPanel.Visibility = _queue.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // The status text changes only when something was added; otherwise the previous message
        // stays.
        TxtStatus.Text = added > 0 ? $"已入队 {added} 张图片，共 {_queue.Count} 张待处理" : TxtStatus.Text;
    }

    private DocumentFilterMode SelectedFilterMode()
    {
        // Index 1 and every unlisted index, including -1 when nothing is selected, map to
        // GrayscaleEnhance.
        return CmbFilter.SelectedIndex switch
        {
            0 => DocumentFilterMode.None,
            2 => DocumentFilterMode.MonoThreshold,
            3 => DocumentFilterMode.MonoThresholdDenoise,
            _ => DocumentFilterMode.GrayscaleEnhance
        };
    }

    private string ResolveOutputDir()
    {
        var custom = TxtOutputDir.Text?.Trim();
        if (!string.IsNullOrEmpty(custom))
        {
            return custom;
        }
        // With no custom folder, results go into a subfolder beside the first queued image. First
        // throws on an empty queue, so callers must check the count first, as OnStartClick does.
        var baseDir = Path.GetDirectoryName(_queue.First().InputPath) ?? Directory.GetCurrentDirectory();
        return Path.Combine(baseDir, "扫描纠偏输出");
    }

    private async void OnStartClick(object sender, RoutedEventArgs e)
    {
        if (_isRunning || _queue.Count == 0) return;

        var tool = ToolDefinition.FindById("scan-correct");
        if (tool is null) return;

        // A null reservation means the quota guard refused the run, and nothing in the view
        // changes.
        var reservation = QuotaGuard.TryBegin(tool.Id, this);
        if (reservation is null) return;

        // The finally block releases the reservation unless this flag shows it was completed.
        bool quotaCompleted = false;
        var filterMode = SelectedFilterMode();
        var outputDir = ResolveOutputDir();
        var inputs = _queue.Select(q => q.InputPath).ToList();

        _isRunning = true;
        _cts = new CancellationTokenSource();
        BtnStart.IsEnabled = false;
        BtnCancel.Visibility = Visibility.Visible;
        foreach (var item in _queue)
        {
            item.Ratio = 0;
            item.StatusText = "排队中";
        }
        TxtStatus.Text = $"正在并行纠偏 {inputs.Count} 张图片…";

        var byPath = _queue.ToDictionary(q => q.InputPath, q => q, StringComparer.OrdinalIgnoreCase);
        int done = 0;
        // This Progress is created on the UI thread, so its callback runs there and can touch
        // items and TxtStatus directly. Each report counts as one finished image; with 3 inputs
        // the status reads 1/3, 2/3, then 3/3.
        var progress = new Progress<(string Path, double Ratio)>(p =>
        {
            if (byPath.TryGetValue(p.Path, out var item))
            {
                item.Ratio = p.Ratio;
                item.StatusText = "已完成处理，等待汇总";
            }
            TxtStatus.Text = $"进度 {++done}/{inputs.Count}";
        });

        try
        {
            var token = _cts.Token;
            // The token is also given to Task.Run, so a cancel before the work starts throws
            // OperationCanceledException, which is caught below.
            var results = await Task.Run(() => _service.RunBatch(inputs, outputDir, filterMode, progress, token), token);

            int success = 0, fallback = 0, failed = 0;
            foreach (var result in results)
            {
                // A result whose path is not in the snapshot is ignored.
                if (!byPath.TryGetValue(result.InputPath, out var item))
                {
                    continue;
                }
                if (result.Success)
                {
                    success++;
                    item.Ratio = 1;
                    // Detected false still counts as a success, but it is also tallied as a
                    // fallback.
                    if (result.Detected)
                    {
                        item.StatusText = $"完成 → {FormatBytes(result.OutputBytes)}";
                    }
                    else
                    {
                        fallback++;
                        item.StatusText = "完成 · 未检到边框，仅增强出图";
                    }
                    _lastOutputDir = Path.GetDirectoryName(result.OutputPath);
                }
                else
                {
                    item.Ratio = 0;
                    // The service reports cancellation through the Error text. Cancelled items
                    // show as cancelled and are not counted as failures.
                    item.StatusText = result.Error == "已取消" ? "已取消" : $"失败 · {result.Error}";
                    if (result.Error != "已取消")
                    {
                        failed++;
                    }
                }
            }

            // Quota is consumed only when at least one image succeeded. A run with no successes
            // releases the reservation in finally.
            if (success > 0)
            {
                QuotaGuard.Complete(reservation);
                quotaCompleted = true;
            }
            // The detailed summary is used when there is any fallback or any non-success. For
            // example, 5 inputs with 4 successes (1 fallback) and 1 failure report success 4,
            // fallback 1 and failed 1. Cancelled items are excluded from failed.
            TxtStatus.Text = fallback > 0 || success < inputs.Count
                ? $"完成 {success} 张（其中 {fallback} 张未检到边框，已按全幅增强输出），失败 {failed} 张"
                : $"全部完成：{success} 张已锁边矫正，输出于 {outputDir}";
            BtnOpenDir.IsEnabled = _lastOutputDir != null;
        }
        catch (OperationCanceledException)
        {
            TxtStatus.Text = "已取消批量纠偏";
        }
        finally
        {
            if (!quotaCompleted)
            {
                QuotaGuard.Release(reservation);
            }
            _isRunning = false;
            BtnStart.IsEnabled = true;
            BtnCancel.Visibility = Visibility.Collapsed;
            // Disposing and nulling the source makes a later OnCancelClick a no-op.
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // This only requests cancellation; the buttons are reset in OnStartClick's finally block.
        _cts?.Cancel();
        TxtStatus.Text = "正在取消…";
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        if (_isRunning) return;
        _queue.Clear();
        EmptyHintPanel.Visibility = Visibility.Visible;
        BtnOpenDir.IsEnabled = false;
        TxtStatus.Text = "队列已清空";
    }

    private void OnOpenOutputClick(object sender, RoutedEventArgs e)
    {
        if (_lastOutputDir != null && Directory.Exists(_lastOutputDir))
        {
            WindowsExplorerHelper.RevealInExplorer(_lastOutputDir);
        }
    }

    /// <summary>
    /// 队列中的单项（支持进度通知绑定）。
    /// </summary>
    private sealed class QueueItem : INotifyPropertyChanged
    {
        private double _ratio;
        private string _statusText = "待纠偏";

        public string InputPath { get; init; } = "";
        public string FileName => Path.GetFileName(InputPath);
        public long InputBytes { get; init; }
        public string SizeText => FormatBytes(InputBytes);

        public double Ratio
        {
            get => _ratio;
            // Raises change notifications for both Ratio and SizeText.
            set { _ratio = value; OnChanged(); OnChanged(nameof(SizeText)); }
        }

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        private void OnChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
