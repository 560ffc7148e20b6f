/*
 * Runs batches of images through local background segmentation, either cutting out the subject or
 * placing it onto a chosen background image, depending on the tool id passed to the view. Files
 * arrive by drag-and-drop or a picker and go into a row list that skips duplicate paths, and the
 * grid is rebound whenever a row's status changes. A run first reserves quota, then processes the
 * rows one at a time while awaiting the segmentation service. It completes the reservation if any
 * image succeeded, releases it otherwise, and records one history entry per run. A flag and the
 * disabled run button keep two runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

/// <summary>
/// 工作台里的两个本地 AI 图片工具共用同一个界面：
///   background-removal      去背景  → 抠出主体并导出透明背景 PNG
///   background-replacement  换背景  → 抠出主体后铺到你选的背景图上
/// 推理走 BackgroundSegmentationService（u2netp），全程本地，不联网。
/// </summary>
public partial class BackgroundView : UserControl
{
    /// <summary>
    /// One grid row per added image; its status text can change but raises no change notice, so the
    /// grid only shows updates after RefreshGrid rebinds.
    /// </summary>
    private sealed class BgRow
    {
        public BgRow(string path)
        {
            FilePath = path;
            FileName = Path.GetFileName(path);
            // The size is read once when the row is created; later changes to the file on disk are
            // not reflected.
            SizeText = FormatBytes(new FileInfo(path).Length);
        }

        public string FilePath { get; }
        public string FileName { get; }
        public string SizeText { get; }
        public string StatusText { get; set; } = "待处理";

        /// <summary>
        /// Uses 1024-based units with one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB",
        /// 2621440 gives "2.5 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) { return $"{bytes} B"; }
            if (bytes < 1024 * 1024) { return $"{bytes / 1024.0:F1} KB"; }
            return $"{bytes / 1024.0 / 1024.0:F1} MB";
        }
    }

    private readonly string _toolId;
    private readonly BackgroundSegmentationService _service = new(null);
    private readonly ProcessingHistoryStore _history = new(null);
    private readonly List<BgRow> _rows = new();
    /// <summary>
    /// Stays true for the whole of OnRunClick, so a second click that arrives while a file is being
    /// awaited returns at once.
    /// </summary>
    private bool _running;

    public BackgroundView(string toolId)
    {
        InitializeComponent();

        _toolId = toolId;
        ToolDefinition? tool = ToolDefinition.FindById(toolId);
        TxtTitle.Text = tool?.Title ?? "抠图";
        // The default output folder is under Documents, with the last folder name chosen by the
        // tool id; OutputDir rebuilds the same path if the box is cleared.
        TxtOutputDir.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "全能工具岛", toolId == "background-replacement" ? "换背景" : "去背景");

        // Only the replacement tool swaps the fill panel for the background-image panel; any other
        // id keeps the removal layout.
        if (toolId == "background-replacement")
        {
            PanelFill.Visibility = Visibility.Collapsed;
            PanelBackground.Visibility = Visibility.Visible;
            TxtDesc.Text = "抠出主体后铺到你选的背景图上（等比拉伸填满）。本地推理，不联网。";
        }

        TxtModelHint.Text = _service.IsReady
            ? $"模型已就绪：{_service.ModelPath}"
            : "未找到分割模型 u2netp.onnx（应在程序目录 models\\u2netp.onnx，约 4.3MB）。可从 "
              + "https://downloads.example/rembg/u2netp.onnx 下载后放入该目录。";

        // Without the model the run button stays disabled; OnRunClick checks readiness again
        // before doing any work.
        if (!_service.IsReady)
        {
            BtnRun.IsEnabled = false;
            TxtStatus.Text = "分割模型缺失，暂时无法处理。";
        }
    }

    /// <summary>
    /// Evaluated at each use, so a folder typed into the box during a run applies to the files
    /// processed after the change.
    /// </summary>
    private string OutputDir =>
        string.IsNullOrWhiteSpace(TxtOutputDir.Text)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "全能工具岛", _toolId == "background-replacement" ? "换背景" : "去背景")
            : TxtOutputDir.Text;

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void OnFileDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            AddFiles(files);
        }
    }

    private void OnAddFilesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择图片",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp|所有文件|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog() == true) { AddFiles(dialog.FileNames); }
    }

    private void AddFiles(IEnumerable<string> paths)
    {
        int added = 0;
        // Keeps only existing files that the image pipeline reports as supported; duplicates are
        // matched case-insensitively against rows already listed, so dropping the same file again
        // adds nothing.
        foreach (string path in paths.Where(File.Exists).Where(ImagePipelineService.IsSupported))
        {
            if (_rows.Any(r => string.Equals(r.FilePath, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            _rows.Add(new BgRow(path));
            added++;
        }
        // When nothing new was added, the list, the grid and the status are left untouched.
        if (added == 0) { return; }

        EmptyHintPanel.Visibility = Visibility.Collapsed;
        GridFiles.Visibility = Visibility.Visible;
        RefreshGrid();
        TxtStatus.Text = $"已加入 {_rows.Count} 张图片";
    }

    private void RefreshGrid()
    {
        // Clearing first forces the grid to rebuild from the same list, since neither List nor
        // BgRow sends change notifications.
        GridFiles.ItemsSource = null;
        GridFiles.ItemsSource = _rows;
    }

    private void OnChooseOutputClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择输出目录" };
        if (dialog.ShowDialog() == true) { TxtOutputDir.Text = dialog.FolderName; }
    }

    private void OnPickBackgroundClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择背景图片",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp|所有文件|*.*"
        };
        if (dialog.ShowDialog() == true) { TxtBackgroundPath.Text = dialog.FileName; }
    }

    private async void OnRunClick(object sender, RoutedEventArgs e)
    {
        if (_running) { return; }
        if (_rows.Count == 0)
        {
            MessageBox.Show("请先添加图片。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!_service.IsReady)
        {
            MessageBox.Show("未找到分割模型 u2netp.onnx（应在程序目录 models\\u2netp.onnx，约 4.3MB）。可从 "
                            + "https://downloads.example/rembg/u2netp.onnx 下载后放入该目录。"
                , "缺少模型", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ToolDefinition? tool = ToolDefinition.FindById(_toolId);
        if (tool == null) { return; }

        // A null reservation means the quota guard refused, and the handler simply returns.
        QuotaReservation? reservation = QuotaGuard.TryBegin(tool.Id, this);
        if (reservation == null) { return; }

        // Unparsable text falls back to 0.5, and the value is passed on without any range check;
        // replacement mode reads its own threshold box instead.
        float threshold = (float)ParseDouble(TxtThreshold, 0.5);
        if (_toolId == "background-replacement")
        {
            threshold = (float)ParseDouble(TxtThreshold2, 0.5);
            if (string.IsNullOrWhiteSpace(TxtBackgroundPath.Text) || !File.Exists(TxtBackgroundPath.Text))
            {
                // The reservation is already held at this point, so this early exit must release
                // it.
                QuotaGuard.Release(reservation);
                MessageBox.Show("请先选择背景图片。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        _running = true;
        BtnRun.IsEnabled = false;
        Progress.Value = 0;
        int ok = 0;
        try
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                BgRow row = _rows[i];
                row.StatusText = "推理中…";
                RefreshGrid();
                TxtStatus.Text = $"处理中 {i + 1}/{_rows.Count}：{row.FileName}";

                // Rows are processed one after another; a failed result marks only that row, and
                // the loop continues.
                ImageProcessResult result = _toolId == "background-replacement"
                    ? await _service.ReplaceBackgroundAsync(row.FilePath, TxtBackgroundPath.Text, OutputDir, threshold)
                    : await _service.RemoveBackgroundAsync(row.FilePath, OutputDir, SelectedFill(), threshold);

                row.StatusText = result.Success ? $"完成 → {Path.GetFileName(result.OutputPath)}"
                                                : $"失败 · {result.Error}";
                if (result.Success)
                {
                    ok++;
                }
                // Progress is the fraction of rows finished: with 3 rows it reads 0.333, 0.667,
                // then 1.
                Progress.Value = (i + 1) / (double)_rows.Count;
                RefreshGrid();
            }

            // Quota is spent if at least one image succeeded; for example, 1 success out of 5
            // still completes the reservation.
            if (ok > 0) { QuotaGuard.Complete(reservation); } else { QuotaGuard.Release(reservation); }
            TxtStatus.Text = ok == 0 ? "全部失败：请查看列表里的失败原因。" : $"完成 {ok}/{_rows.Count} 张 → {OutputDir}";
            // History keeps only the first row's path as the input, even for runs over many files.
            _history.Record(tool.Id, tool.Title, _rows[0].FilePath, OutputDir, ok > 0, $"{ok} 张");
        }
        catch (Exception ex)
        {
            // An exception from the service ends the whole batch; the remaining rows keep their
            // earlier status.
            QuotaGuard.Release(reservation);
            TxtStatus.Text = "处理失败：" + ex.Message;
            _history.Record(tool.Id, tool.Title, _rows[0].FilePath, null, false, ex.Message);
        }
        finally
        {
            _running = false;
            BtnRun.IsEnabled = true;
        }
    }

    /// <summary>
    /// Index 0, and any unlisted index including -1 when nothing is selected, gives a transparent
    /// fill.
    /// </summary>
    private BackgroundFill SelectedFill() => CmbFill.SelectedIndex switch
    {
        1 => BackgroundFill.White,
        2 => BackgroundFill.Gray,
        3 => BackgroundFill.Black,
        4 => BackgroundFill.Blue,
        _ => BackgroundFill.Transparent
    };

    /// <summary>
    /// Parsing uses the current culture, so a comma works as the decimal separator where the system
    /// locale uses one.
    /// </summary>
    private static double ParseDouble(TextBox box, double fallback) =>
        double.TryParse(box.Text?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double v) ? v : fallback;
}
