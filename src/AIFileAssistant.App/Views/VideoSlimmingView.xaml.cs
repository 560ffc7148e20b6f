/*
 * Code-behind for a page that compresses videos in a batch. Dropped or picked video files go into
 * an observable queue. On a start click, the page checks membership, takes a quota reservation and
 * builds VideoSlimOptions from the combo boxes and the CRF box. It then runs
 * VideoSlimmingService.RunBatchAsync through Task.Run. Progress for each file is routed back to
 * its queue row by input path, and the final results set each row's status and the summary line.
 * While a batch runs, the _isRunning flag blocks enqueueing, clearing and restarting. The
 * reservation is completed only when at least one output succeeds; the other exit paths shown
 * release it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using Microsoft.Win32;

namespace AIFileAssistant.App.Views
{
    /// <summary>
    /// 视频极速瘦身视图（PRO）。
    /// 会员资格经 <see cref="QuotaAndMembershipService.IsVip"/> 在页内校验，非会员改写为购买提示。
    /// </summary>
    public partial class VideoSlimmingView : UserControl
    {
        /// <summary>
        /// Lower-case extensions accepted by Enqueue. Each is compared with Path.GetExtension after
        /// ToLowerInvariant, and the file dialog filter lists the same set.
        /// </summary>
        private static readonly string[] VideoExtensions =
        [
            ".mp4", ".mov", ".mkv", ".avi", ".wmv", ".flv", ".webm", ".m4v", ".ts", ".mpg", ".mpeg", ".3gp",
        ];

        /// <summary>
        /// Rows bound to QueueList. They are changed from Enqueue, OnClearClick, the progress
        /// callback and the loop over results.
        /// </summary>
        private readonly ObservableCollection<QueueItem> _queue = new();
        private readonly VideoSlimmingService _service = new();
        private bool _isRunning;
        /// <summary>
        /// Folder of the most recent successful output. It decides whether the open-folder button
        /// is enabled.
        /// </summary>
        private string? _lastOutputDir;

        public VideoSlimmingView()
        {
            InitializeComponent();
            QueueList.ItemsSource = _queue;
        }

        /// <summary>
        /// Coarser than the dashboard formatter. Zero or a negative value shows "-", and anything
        /// under 1 MB is shown in whole KB: 3072 bytes gives "3 KB" and 1,572,864 gives "1.5 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "-";
            if (bytes < 1024L * 1024) return $"{bytes / 1024.0:F0} KB";
            if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
            return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        }

        #region 入队（拖拽 / 选择）

        private void OnVideoDragOver(object sender, DragEventArgs e)
        {
            // Setting a Copy effect and marking the event handled accepts file drops; other kinds
            // of data are left untouched.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        private void OnVideoDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                Enqueue(files);
            }
        }

        private void OnAddFilesClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择需要瘦身的视频",
                Filter = "视频文件|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.flv;*.webm;*.m4v;*.ts;*.mpg;*.mpeg;*.3gp|所有文件|*.*",
                Multiselect = true,
            };
            if (dialog.ShowDialog() == true)
            {
                Enqueue(dialog.FileNames);
            }
        }

        /// <summary>
        /// Missing files, unknown extensions and paths already queued (compared without regard to
        /// case) are skipped silently. Nothing is added while a batch runs.
        /// </summary>
        private void Enqueue(IEnumerable<string> files)
        {
            if (_isRunning)
            {
                return;
            }
            int added = 0;
            foreach (var path in files)
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (!File.Exists(path) || !VideoExtensions.Contains(ext))
                {
                    continue;
                }
                if (_queue.Any(q => string.Equals(q.InputPath, path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // The file size is read once here, and the row shows it through SizeText.
                _queue.Add(new QueueItem { InputPath = path, InputBytes = new FileInfo(path).Length });
                added++;
            }
            // Re-evaluated on every call so the empty hint hides once anything is queued. The
            // status line changes only when at least one file was added.
            EmptyHintPanel.Visibility = _queue.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            if (added > 0)
            {
                TxtStatus.Text = $"已入队 {added} 个视频，共 {_queue.Count} 个待处理";
            }
        }

        #endregion

        #region 压制

        private VideoSlimOptions BuildOptions()
        {
            // Index 0 is Balanced and 2 is Extreme. Index 1 and any other index, including -1 for
            // no selection, fall back to Highest.
            VideoSlimTier tier = CmbTier.SelectedIndex switch
            {
                0 => VideoSlimTier.Balanced,
                2 => VideoSlimTier.Extreme,
                _ => VideoSlimTier.Highest,
            };
            VideoSlimCodec codec = CmbCodec.SelectedIndex == 1 ? VideoSlimCodec.H265 : VideoSlimCodec.H264;
            int? crf = null;
            // A blank CRF box means the tier default is used. Otherwise the value must be an
            // integer from 0 to 51, or an ArgumentException carries the message that OnStartClick
            // shows.
            string crfText = TxtCrf.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(crfText))
            {
                if (!int.TryParse(crfText, out int value) || value < 0 || value > 51)
                {
                    throw new ArgumentException("CRF 微调需在 0~51 之间，或留空跟随档位默认。");
                }
                crf = value;
            }
            return new VideoSlimOptions
            {
                Tier = tier,
                Codec = codec,
                CrfOverride = crf,
                RemoveAudio = ChkMute.IsChecked == true,
            };
        }

        /// <summary>
        /// Returns true for VIP members. Otherwise it writes the purchase hint to the status line
        /// and returns false.
        /// </summary>
        private bool PassPremiumGate(ToolDefinition tool)
        {
            // 是会员 → 允许；否则页内提示购买。
            if (QuotaAndMembershipService.Instance.IsVip)
            {
                return true;
            }
            TxtStatus.Text = "视频极速瘦身为 PRO 会员功能。Windows 版购买通道尚未开放，可先到官网了解会员权益。";
            return false;
        }

        /// <summary>
        /// The steps run in a fixed order: guard clauses, membership, quota reservation, then
        /// option parsing. Because of this order, an invalid CRF releases the reservation before
        /// any work starts.
        /// </summary>
        private async void OnStartClick(object sender, RoutedEventArgs e)
        {
            if (_isRunning || _queue.Count == 0)
            {
                return;
            }
            var tool = ToolDefinition.FindById("video-slimming");
            if (tool is null || !PassPremiumGate(tool))
            {
                return;
            }
            // A null reservation means the start is abandoned, and no further message is written
            // here.
            QuotaReservation? reservation = QuotaGuard.TryBegin(tool.Id, this);
            if (reservation is null)
            {
                return;
            }
            bool quotaCompleted = false;
            VideoSlimOptions options;
            try
            {
                options = BuildOptions();
            }
            catch (ArgumentException ex)
            {
                TxtStatus.Text = ex.Message;
                // 压制未开始，释放预扣
                QuotaGuard.Release(reservation);
                return;
            }

            // From here on, the finally block resets these flags and settles the reservation.
            _isRunning = true;
            BtnStart.IsEnabled = false;
            foreach (var item in _queue)
            {
                item.Ratio = 0;
                item.StatusText = "排队中";
            }
            TxtStatus.Text = $"正在以 {VideoSlimmingService.GetProfile(options.Tier).Title} 档位多核并发压制 {_queue.Count} 个视频…";

            // Maps each path to its row, without regard to case like Enqueue's duplicate check.
            // Progress reports and results, keyed by input path, use it to find their row; paths
            // not in the map are ignored.
            Dictionary<string, QueueItem> byPath = _queue.ToDictionary(q => q.InputPath, q => q, StringComparer.OrdinalIgnoreCase);
            // Created on the UI thread, so reports coming from the worker are posted back there
            // before they touch the bound rows.
            IProgress<(string InputPath, double Ratio)> progress = new Progress<(string InputPath, double Ratio)>(p =>
            {
                if (byPath.TryGetValue(p.InputPath, out var item))
                {
                    item.Ratio = p.Ratio;
                    item.StatusText = $"{p.Ratio:P0}";
                }
            });

            try
            {
                // Task.Run keeps any synchronous start-up work of the service off the UI thread.
                // The awaited value is the list of results, one per file.
                IReadOnlyList<VideoSlimResult> results = await Task.Run(() =>
                    _service.RunBatchAsync(byPath.Keys.ToList(), options, progress));

                long before = 0, after = 0;
                int okCount = 0;
                // The totals count only successful files; for example, 100 MB in and 40 MB out
                // shows an overall saving of 60%.
                foreach (VideoSlimResult r in results)
                {
                    if (byPath.TryGetValue(r.InputPath, out var item))
                    {
                        if (r.Success)
                        {
                            okCount++;
                            before += r.InputBytes;
                            after += r.OutputBytes;
                            item.Ratio = 1;
                            item.StatusText = $"完成 · 省 {r.SavedRatio:P0} → {FormatBytes(r.OutputBytes)}";
                            _lastOutputDir = Path.GetDirectoryName(r.OutputPath);
                        }
                        else
                        {
                            item.Ratio = 0;
                            item.StatusText = "失败 · " + r.Error;
                        }
                    }
                }
                int failCount = results.Count - okCount;
                if (okCount > 0)
                {
                    // 至少一个产物成功落盘才结算。
                    QuotaGuard.Complete(reservation);
                    quotaCompleted = true;
                }
                TxtStatus.Text = failCount > 0
                    ? $"完成 {okCount} 个，失败 {failCount} 个（详见队列状态列）"
                    : $"全部完成：{okCount} 个视频，{FormatBytes(before)} → {FormatBytes(after)}，总体积节省 {(before > 0 ? 1.0 - (double)after / before : 0):P0}";
                BtnOpenDir.IsEnabled = _lastOutputDir != null;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("ffmpeg"))
            {
                TxtStatus.Text = ex.Message;
                System.Windows.MessageBox.Show(ex.Message, "缺少压制引擎", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Releases the reservation when no output succeeded or the batch threw, so quota
                // is charged only for a batch that produced a result.
                if (!quotaCompleted)
                {
                    QuotaGuard.Release(reservation);
                }
                _isRunning = false;
                BtnStart.IsEnabled = true;
            }
        }

        /// <summary>
        /// Ignored while a batch runs, so the rows referenced by the progress map stay in the
        /// queue.
        /// </summary>
        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            if (_isRunning)
            {
                return;
            }
            _queue.Clear();
            EmptyHintPanel.Visibility = Visibility.Visible;
            BtnOpenDir.IsEnabled = false;
            TxtStatus.Text = "队列已清空";
        }

        private void OnOpenOutputClick(object sender, RoutedEventArgs e)
        {
            // Checks that the folder still exists, since it may have been removed after the batch
            // finished.
            if (_lastOutputDir != null && Directory.Exists(_lastOutputDir))
            {
                WindowsExplorerHelper.RevealInExplorer(_lastOutputDir);
            }
        }

        #endregion

        #region 队列项模型

        /// <summary>
        /// Row model for the queue. InputPath and InputBytes are fixed when the row is created,
        /// while Ratio and StatusText change during a run and raise PropertyChanged for the
        /// bindings.
        /// </summary>
        private sealed class QueueItem : INotifyPropertyChanged
        {
            private double _ratio;
            private string _statusText = "待压制";

            public string InputPath { get; init; } = "";
            public string FileName => Path.GetFileName(InputPath);
            public long InputBytes { get; init; }
            public string SizeText => FormatBytes(InputBytes);

            public double Ratio
            {
                get => _ratio;
                // The setters notify every time they run, even when the value is unchanged.
                set { _ratio = value; OnChanged(nameof(Ratio)); OnChanged(nameof(SizeText)); }
            }

            public string StatusText
            {
                get => _statusText;
                set { _statusText = value; OnChanged(nameof(StatusText)); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            private void OnChanged([CallerMemberName] string? name = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
