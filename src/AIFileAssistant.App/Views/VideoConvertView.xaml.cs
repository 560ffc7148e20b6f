/*
 * Batch-converts video files, dropped or picked, to GIF or to audio, and shows per-file progress
 * in a grid. AddFiles collects files into _rows. OnRunClick reads options from the text boxes,
 * reserves quota, converts files one after another and updates each row and the overall bar. It
 * then completes or releases the reservation and records one history entry. The _running flag and
 * the disabled run button stop runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using Microsoft.Win32;

namespace AIFileAssistant.App.Views;

/// <summary>
/// 视频转换工具页（ffmpeg）：视频转 GIF 动图 / 视频转 MP3·M4A·WAV 音频，批量转换。
/// 转换调用 ffmpeg，逐文件进度回填到网格。
/// </summary>
public partial class VideoConvertView : UserControl
{
    /// <summary>
    /// Lowercase list compared against the lowercased extension in AddFiles; it matches the
    /// extensions in the open-dialog filter.
    /// </summary>
    private static readonly string[] VideoExtensions =
    {
        ".mp4", ".mov", ".mkv", ".avi", ".wmv", ".flv", ".webm", ".m4v", ".ts", ".mpg", ".mpeg", ".3gp",
    };

    private readonly string _toolId;
    private readonly VideoConvertService _service = new();
    private readonly ProcessingHistoryStore _history = new();
    private readonly List<VideoRow> _rows = new();
    /// <summary>
    /// Set for the whole await-driven loop in OnRunClick so a second click returns immediately.
    /// </summary>
    private bool _running;

    public VideoConvertView(string toolId)
    {
        InitializeComponent();
        _toolId = toolId;
        var definition = ToolDefinition.FindById(toolId);
        TxtTitle.Text = definition?.Title ?? "视频转换";
        // The video-to-gif tool is locked to GIF at index 0; any other id starts on MP3 at index 1
        // and the user can still change it.
        if (toolId == "video-to-gif")
        {
            CmbTarget.SelectedIndex = 0;
            CmbTarget.IsEnabled = false;
        }
        else
        {
            CmbTarget.SelectedIndex = 1;
        }

        TxtOutputDir.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "全能工具岛", toolId == "video-to-gif" ? "GIF" : "音频");
        // Only sets the hint text; a missing ffmpeg does not block OnRunClick.
        var ffmpeg = VideoSlimmingService.LocateFfmpeg();
        TxtFfmpegHint.Text = string.IsNullOrEmpty(ffmpeg)
            ? "未检测到 ffmpeg：请先执行 winget install ffmpeg"
            : "FFmpeg 已就绪：" + ffmpeg;
        UpdateOptionPanels();
    }

    /// <summary>
    /// A blank box falls back to a different subfolder than the constructor's default.
    /// </summary>
    private string OutputDir => string.IsNullOrWhiteSpace(TxtOutputDir.Text)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "全能工具岛", "视频转换")
        : TxtOutputDir.Text;

    /// <summary>
    /// Indexes follow the combo item order; any other index, including -1 with no selection, maps
    /// to Mp3.
    /// </summary>
    private VideoConvertTarget SelectedTarget => CmbTarget.SelectedIndex switch
    {
        0 => VideoConvertTarget.Gif,
        1 => VideoConvertTarget.Mp3,
        2 => VideoConvertTarget.M4a,
        3 => VideoConvertTarget.Wav,
        _ => VideoConvertTarget.Mp3,
    };

    private void OnTargetChanged(object sender, SelectionChangedEventArgs e) => UpdateOptionPanels();

    private void UpdateOptionPanels()
    {
        // The named panels can still be null if a selection change fires while the XAML is
        // loading.
        if (PanelGifOptions == null || PanelAudioOptions == null)
        {
            return;
        }
        var gif = SelectedTarget == VideoConvertTarget.Gif;
        PanelGifOptions.Visibility = gif ? Visibility.Visible : Visibility.Collapsed;
        PanelAudioOptions.Visibility = gif ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the Copy effect; other data keeps the default effects.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void OnFileDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            AddFiles((string[])e.Data.GetData(DataFormats.FileDrop)!);
        }
    }

    private void OnAddFilesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "选择视频", Filter = "视频文件|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.flv;*.webm;*.m4v;*.ts;*.mpg;*.mpeg;*.3gp|所有文件|*.*" };
        if (dialog.ShowDialog() == true)
        {
            AddFiles(dialog.FileNames);
        }
    }

    /// <summary>
    /// Skips paths that are not existing files, such as folders, as well as non-video extensions
    /// and paths already listed (compared case-insensitively).
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        var added = 0;
        foreach (var path in paths.Where(File.Exists))
        {
            if (!VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            {
                continue;
            }
            if (_rows.Any(r => string.Equals(r.FilePath, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            _rows.Add(new VideoRow(path));
            added++;
        }
        // When nothing new was added, the grid and the status are left as they were.
        if (added == 0)
        {
            return;
        }
        EmptyHintPanel.Visibility = Visibility.Collapsed;
        GridFiles.Visibility = Visibility.Visible;
        // _rows is a plain List with no change notifications, so resetting ItemsSource to null and
        // back forces the grid to show new rows.
        GridFiles.ItemsSource = null;
        GridFiles.ItemsSource = _rows;
        TxtStatus.Text = $"已加入 {_rows.Count} 个视频";
    }

    private void OnChooseOutputClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择输出目录" };
        if (dialog.ShowDialog() == true)
        {
            TxtOutputDir.Text = dialog.FolderName;
        }
    }

    private async void OnRunClick(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            return;
        }
        if (_rows.Count == 0)
        {
            MessageBox.Show("请先添加视频。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var tool = ToolDefinition.FindById(_toolId);
        if (tool == null)
        {
            return;
        }
        // A null reservation means the run is refused. From here on, every path either completes
        // or releases the reservation.
        var reservation = QuotaGuard.TryBegin(tool.Id, this);
        if (reservation == null)
        {
            return;
        }

        _running = true;
        BtnRun.IsEnabled = false;
        Progress.Value = 0;
        TxtStatus.Text = "转换中…";
        // Blank or unparsable fields fall back to start 0, duration 0, fps 12, max width 480 and
        // bitrate 192. The int casts truncate, so "12.9" fps becomes 12.
        var options = new VideoConvertOptions(
            SelectedTarget,
            ParseDouble(TxtStart, 0),
            ParseDouble(TxtDuration, 0),
            (int)ParseDouble(TxtFps, 12),
            (int)ParseDouble(TxtMaxWidth, 480),
            (int)ParseDouble(TxtBitrate, 192));

        var ok = 0;
        var failed = 0;
        try
        {
            for (var index = 0; index < _rows.Count; index++)
            {
                var row = _rows[index];
                row.ProgressText = "0%";
                row.StatusText = "处理中";
                var outputPath = VideoConvertService.DefaultOutputPath(row.FilePath, OutputDir, options.Target);
                // This is a per-iteration copy: the lambda captures it, not the loop variable,
                // which changes later. The overall bar is (index + ratio) / count, so the second
                // of four files at 0.5 shows 0.375.
                var currentIndex = index;
                var result = await _service.ConvertAsync(row.FilePath, outputPath, options, ratio =>
                {
                    row.ProgressText = $"{ratio:P0}";
                    Progress.Value = (currentIndex + ratio) / _rows.Count;
                });
                if (result.Success)
                {
                    ok++;
                    row.ProgressText = "100%";
                    row.StatusText = "完成 · " + FormatBytes(result.OutputBytes);
                }
                else
                {
                    failed++;
                    row.ProgressText = "—";
                    row.StatusText = "失败 · " + result.Error;
                }
                GridFiles.ItemsSource = null;
                GridFiles.ItemsSource = _rows;
            }
            Progress.Value = 1;
            // Quota is consumed only when at least one file succeeded; if every file failed, it is
            // released.
            if (ok > 0)
            {
                QuotaGuard.Complete(reservation);
            }
            else
            {
                QuotaGuard.Release(reservation);
            }
            TxtStatus.Text = failed == 0 ? $"全部完成：{ok} 个 → {OutputDir}" : $"完成 {ok} 个，失败 {failed} 个（原因见列表）";
            // One entry for the batch: it uses the first file as the source and the output folder
            // as the destination.
            _history.Record(tool.Id, tool.Title, _rows[0].FilePath, OutputDir, ok > 0, $"{ok} 个 · {options.Target}");
        }
        catch (Exception ex)
        {
            // An exception stops the rest of the batch, releases the quota and records a failure
            // with no output path.
            QuotaGuard.Release(reservation);
            TxtStatus.Text = "转换失败：" + ex.Message;
            _history.Record(tool.Id, tool.Title, _rows[0].FilePath, null, false, ex.Message);
        }
        finally
        {
            // This runs on success, failure and exception alike, so the button is always usable
            // again.
            _running = false;
            BtnRun.IsEnabled = true;
        }
    }

    /// <summary>
    /// Parses with the current culture, so the decimal separator follows the system locale.
    /// </summary>
    private static double ParseDouble(TextBox box, double fallback) =>
        double.TryParse(box.Text?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value) ? value : fallback;

    private static string FormatBytes(long bytes)
    {
        // Zero or negative sizes show a dash. 1536 gives "1.5 KB" and 3145728 gives "3.0 MB".
        if (bytes <= 0)
        {
            return "—";
        }
        return bytes < 1024 ? $"{bytes} B" : bytes < 1024 * 1024 ? $"{bytes / 1024.0:F1} KB" : $"{bytes / 1024.0 / 1024.0:F1} MB";
    }

    /// <summary>
    /// Grid row. Progress and status raise PropertyChanged so their cells update during conversion;
    /// the name and size are fixed when the row is created.
    /// </summary>
    private sealed class VideoRow : System.ComponentModel.INotifyPropertyChanged
    {
        private string _progressText = "待处理";
        private string _statusText = "";

        public VideoRow(string path)
        {
            FilePath = path;
            FileName = Path.GetFileName(path);
            var info = new FileInfo(path);
            SizeText = FormatBytes(info.Length);
        }
        public string FilePath { get; }
        public string FileName { get; }
        public string SizeText { get; }
        public string ProgressText { get => _progressText; set { _progressText = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ProgressText))); } }
        public string StatusText { get => _statusText; set { _statusText = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusText))); } }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
