/*
 * A WPF control that puts a queue of local image files through one image operation, chosen by the
 * tool id passed to the constructor. The constructor shows only that tool's parameter panel and
 * picks a default output folder. Files come in by drag-and-drop or a file dialog and are
 * de-duplicated. Run reserves quota, calls the matching ImagePipelineService method with values
 * parsed from the text boxes, then commits or releases the quota depending on whether any result
 * succeeded, writes per-row status and records history. The _running flag and the disabled run
 * button keep a second run from starting while one is awaiting.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using Microsoft.Win32;

namespace AIFileAssistant.App.Views
{
    /// <summary>
    /// 本地图片工作台：复用给 格式 / 压缩 / 尺寸 / 水印与隐私 / 长图拼接 / 应用图标 六个工具。
    /// 界面由工具 Id 决定只显示对应参数；统一的文件队列、输出目录、进度与历史。
    /// </summary>
    public partial class ImageWorkbenchView : UserControl
    {
        /// <summary>
        /// Set once in the constructor; it picks both the visible parameter panel and the branch
        /// taken in OnRunClick.
        /// </summary>
        private readonly string _toolId;
        private readonly ImagePipelineService _service = new ImagePipelineService();
        private readonly ProcessingHistoryStore _history = new ProcessingHistoryStore();
        /// <summary>
        /// The queue shown in GridFiles; a plain List raises no change events, so the grid is
        /// rebound after every change.
        /// </summary>
        private readonly List<ImageRow> _rows = new List<ImageRow>();
        /// <summary>
        /// Set before the first await and cleared in finally, so clicks during an async run return
        /// at once.
        /// </summary>
        private bool _running;

        public ImageWorkbenchView(string toolId)
        {
            InitializeComponent();
            _toolId = toolId;
            ConfigureForTool(toolId);
            TxtOutputDir.Text = DefaultOutputDirectory(toolId);
            // This label assumes the resize combo starts in percentage mode; UpdateResizeLabel
            // replaces it whenever the selection changes.
            TxtResizeValueLabel.Text = "百分比 (%)：";
            CmbResizeMode.SelectionChanged += (_, _) => UpdateResizeLabel();
        }

        /// <summary>
        /// Read fresh on each use, so every reference during a run sees the box's current text;
        /// blank or whitespace text falls back to the per-tool default.
        /// </summary>
        private string OutputDir => string.IsNullOrWhiteSpace(TxtOutputDir.Text) ? DefaultOutputDirectory(_toolId) : TxtOutputDir.Text;

        private static string DefaultOutputDirectory(string toolId)
        {
            // Unknown tool ids fall through to the generic folder name.
            string subdir = toolId switch
            {
                "image-format" => "格式转换",
                "image-compress" => "压缩",
                "image-resize" => "尺寸",
                "image-watermark-privacy" => "水印与隐私",
                "long-image" => "长图",
                "app-icon-generator" => "应用图标",
                _ => "图片处理"
            };
            // The path is only built here; nothing in this method creates the folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "全能工具岛", subdir);
        }

        // ------------------------------------------------------------ 界面配置

        private void ConfigureForTool(string toolId)
        {
            // A missing definition gives the generic title and an empty subtitle.
            ToolDefinition? def = ToolDefinition.FindById(toolId);
            TxtTitle.Text = def?.Title ?? "图片处理";
            TxtDesc.Text = def?.Subtitle ?? "";

            // Every panel is collapsed first so that at most one is visible; an unknown id leaves
            // them all hidden.
            PanelFormat.Visibility = PanelCompress.Visibility = PanelResize.Visibility =
                PanelWatermark.Visibility = PanelStitch.Visibility = PanelIcon.Visibility = Visibility.Collapsed;

            switch (toolId)
            {
                case "image-format": PanelFormat.Visibility = Visibility.Visible; break;
                case "image-compress": PanelCompress.Visibility = Visibility.Visible; break;
                case "image-resize": PanelResize.Visibility = Visibility.Visible; break;
                case "image-watermark-privacy": PanelWatermark.Visibility = Visibility.Visible; break;
                case "long-image": PanelStitch.Visibility = Visibility.Visible; break;
                case "app-icon-generator": PanelIcon.Visibility = Visibility.Visible; break;
            }
        }

        private void UpdateResizeLabel()
        {
            // These indexes must follow the same order as ImageResizeMode, because OnRunClick
            // casts SelectedIndex straight to that enum.
            TxtResizeValueLabel.Text = CmbResizeMode.SelectedIndex switch
            {
                0 => "百分比 (%)：",
                1 => "目标宽度 (px)：",
                2 => "目标高度 (px)：",
                3 => "最长边 (px)：",
                _ => "数值："
            };

            // 切换模式时给一个合理的默认值。
            if (CmbResizeMode.SelectedIndex == 3 && TxtResizeValue.Text == "50") TxtResizeValue.Text = "1920";
            else if (CmbResizeMode.SelectedIndex == 0 && TxtResizeValue.Text == "1920") TxtResizeValue.Text = "50";
        }

        // -------------------------------------------------------------- 文件队列

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect; any other payload leaves the effects unchanged.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        private void OnFileDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // The type check skips a drop whose payload is not a string array.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddFiles(paths);
        }

        private void OnAddFilesClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Title = "选择图片",
                Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif|所有文件|*.*"
            };
            if (dialog.ShowDialog() == true) AddFiles(dialog.FileNames);
        }

        private void AddFiles(IEnumerable<string> paths)
        {
            int added = 0;
            // Directories and missing paths fail File.Exists, and files the pipeline does not
            // support are skipped.
            foreach (string path in paths.Where(File.Exists).Where(ImagePipelineService.IsSupported))
            {
                // The comparison ignores case, matching Windows paths; because _rows is checked on
                // every pass, a file listed twice in one drop is added once.
                if (_rows.Any(r => string.Equals(r.FilePath, path, StringComparison.OrdinalIgnoreCase))) continue;
                _rows.Add(new ImageRow(path));
                added++;
            }
            // If nothing new was added, the grid and status text stay as they were.
            if (added == 0) return;

            EmptyHintPanel.Visibility = Visibility.Collapsed;
            GridFiles.Visibility = Visibility.Visible;
            // Setting null first makes the grid re-read the list, since the same List instance
            // would not be treated as a change.
            GridFiles.ItemsSource = null;
            GridFiles.ItemsSource = _rows;
            TxtStatus.Text = $"已加入 {_rows.Count} 张图片";

            // The icon tool uses only _rows[0], so this warning replaces the count message.
            if (_toolId == "app-icon-generator" && _rows.Count > 1)
            {
                TxtStatus.Text = "图标生成只处理队列里的第一张图片，建议保留一张方形原图。";
            }
        }

        private void OnChooseOutputClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "选择输出目录" };
            if (dialog.ShowDialog() == true) TxtOutputDir.Text = dialog.FolderName;
        }

        // --------------------------------------------------------- 水印 / 隐私

        private void OnWatermarkModeChanged(object sender, RoutedEventArgs e)
        {
            // Radio-button events can fire while the XAML is still loading, before these named
            // elements are assigned.
            if (PanelWatermarkText == null || PanelStripHint == null) return;
            bool strip = RbStrip.IsChecked == true;
            PanelWatermarkText.Visibility = strip ? Visibility.Collapsed : Visibility.Visible;
            PanelStripHint.Visibility = strip ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnInspectMetadataClick(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0)
            {
                MessageBox.Show("请先加入图片。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var lines = new List<string>();
            // Only the first ten rows are read, so a larger queue is reported in part.
            foreach (ImageRow row in _rows.Take(10))
            {
                IReadOnlyList<string> tags = ImagePipelineService.ReadPrivacyMetadata(row.FilePath);
                lines.Add(tags.Count == 0
                    ? $"{row.FileName}：未发现可读的 EXIF 隐私信息"
                    : $"{row.FileName}：" + string.Join("；", tags));
            }
            MessageBox.Show(string.Join(Environment.NewLine, lines), "隐私信息检查结果", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ----------------------------------------------------------------- 执行

        private async void OnRunClick(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            if (_rows.Count == 0)
            {
                MessageBox.Show("请先加入图片。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ToolDefinition? tool = ToolDefinition.FindById(_toolId);
            // With no definition, the run stops without any message and before any reservation is
            // made.
            if (tool == null) return;

            // A null reservation means the run may not go ahead; no message is shown here.
            var reservation = QuotaGuard.TryBegin(tool.Id, this);
            if (reservation == null)
            {
                return;
            }

            _running = true;
            BtnRun.IsEnabled = false;
            Progress.Value = 0;
            TxtStatus.Text = "处理中…";

            // This list starts empty, so a tool id with no case leaves ok at 0 and the reservation
            // is released.
            var outputs = new List<ImageProcessResult>();

            try
            {
                switch (_toolId)
                {
                    case "image-format":
                        // Each Parse call falls back to its default when the box is empty or
                        // unparsable; for example, an empty quality box gives 90.
                        outputs = (await _service.ConvertAsync(
                            _rows.Select(r => r.FilePath).ToList(),
                            SelectedFormat(),
                            ParseInt(TxtFormatQuality, 90),
                            OutputDir,
                            progress: BatchProgress())).ToList();
                        break;

                    case "image-compress":
                        outputs = (await _service.CompressAsync(
                            _rows.Select(r => r.FilePath).ToList(),
                            ParseInt(TxtCompressQuality, 75),
                            ParseInt(TxtMaxEdge, 0),
                            OutputDir,
                            progress: BatchProgress())).ToList();
                        break;

                    case "image-resize":
                        // The cast depends on the combo order matching ImageResizeMode; an empty
                        // value box gives 50.
                        outputs = (await _service.ResizeAsync(
                            _rows.Select(r => r.FilePath).ToList(),
                            (ImageResizeMode)CmbResizeMode.SelectedIndex,
                            ParseDouble(TxtResizeValue, 50),
                            ChkKeepAspect.IsChecked == true,
                            OutputDir,
                            progress: BatchProgress())).ToList();
                        break;

                    case "image-watermark-privacy":
                    {
                        if (RbStrip.IsChecked == true)
                        {
                            outputs = (await _service.StripMetadataAsync(
                                _rows.Select(r => r.FilePath).ToList(),
                                OutputDir,
                                progress: BatchProgress())).ToList();
                            break;
                        }
                        // A null Text becomes an empty string, so whitespace-only input is caught
                        // by the length check.
                        string watermarkText = TxtWatermarkText.Text?.Trim() ?? "";
                        if (watermarkText.Length == 0)
                        {
                            // The reservation is released before this early return; finally still
                            // clears _running and re-enables the button.
                            QuotaGuard.Release(reservation);
                            MessageBox.Show("请输入水印文字。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        // The watermark text is drawn once as a PNG and that same image is passed
                        // for every file; font size defaults to 32.
                        byte[] watermark = WatermarkRenderer.RenderPng(watermarkText, ParseInt(TxtFontSize, 32));
                        outputs = (await _service.ApplyWatermarkAsync(
                            _rows.Select(r => r.FilePath).ToList(),
                            watermark,
                            (WatermarkPosition)CmbPosition.SelectedIndex,
                            (float)(ParseDouble(TxtOpacity, 55) / 100.0),
                            OutputDir,
                            progress: BatchProgress())).ToList();
                        break;
                    }

                    case "long-image":
                    {
                        // The name has one-second resolution, so two stitch runs within the same
                        // second target the same path.
                        string target = Path.Combine(OutputDir, $"long-{DateTime.Now:yyyyMMdd-HHmmss}.png");
                        // No progress callback is passed here, so the bar stays at 0 until the
                        // stitch finishes.
                        ImageProcessResult stitched = await _service.StitchAsync(
                            _rows.Select(r => r.FilePath).ToList(),
                            (StitchDirection)CmbDirection.SelectedIndex,
                            ParseInt(TxtGap, 0),
                            SelectedBackground(),
                            target);
                        outputs.Add(stitched);
                        break;
                    }

                    case "app-icon-generator":
                        string iconSource = _rows[0].FilePath;
                        var icons = await _service.GenerateAppIconsAsync(iconSource, OutputDir);
                        // A single summary result is built for the whole icon set: the source file
                        // size against the total size of the generated files, with zero dimensions
                        // and an empty error.
                        outputs.Add(new ImageProcessResult(iconSource, OutputDir, new FileInfo(iconSource).Length, icons.Sum(p => new FileInfo(p).Length), 0, 0, ""));
                        break;
                }

                // BatchProgress caps the bar at 0.99, so it reaches full only here, after the
                // awaited call returns.
                Progress.Value = 1;
                int ok = outputs.Count(o => o.Success);
                int fail = outputs.Count - ok;
                // Quota is committed when at least one output succeeded; if none did, it is
                // released.
                if (ok > 0)
                {
                    QuotaGuard.Complete(reservation);
                }
                else
                {
                    QuotaGuard.Release(reservation);
                }
                // The stitch message reads outputs[0], which is the single stitched result added
                // above.
                TxtStatus.Text = _toolId switch
                {
                    "long-image" when ok > 0 => $"拼接完成：{_rows.Count} 张 → {outputs[0].Width}×{outputs[0].Height}",
                    "app-icon-generator" when ok > 0 => $"已生成 {ImagePipelineService.IconSizes.Length} 档 PNG + favicon.ico + apple-touch-icon → {OutputDir}",
                    _ => fail == 0 ? $"全部完成：{ok} 张 → {OutputDir}" : $"完成 {ok} 张，失败 {fail} 张（失败原因见列表状态列）"
                };

                // Results are matched back to rows by input path, ignoring case as the queue does;
                // a row with no matching result keeps its earlier status.
                Dictionary<string, ImageProcessResult> byInput = outputs
                    .ToDictionary(o => o.InputPath, o => o, StringComparer.OrdinalIgnoreCase);
                foreach (ImageRow row in _rows)
                {
                    if (!byInput.TryGetValue(row.FilePath, out ImageProcessResult? result)) continue;
                    // SavedRatio is shown as a percentage, for example 0.35 as 35%; a ratio at or
                    // below 0.01 shows the kept-original text instead.
                    row.StatusText = result.Success
                        ? $"{result.Width}×{result.Height} · {FormatBytes(result.OutputBytes)}" +
                          (result.SavedRatio > 0.01 ? $"（省 {result.SavedRatio:P0}）" : "（未变小，已保留原图）")
                        : "失败 · " + result.Error;
                }
                GridFiles.ItemsSource = null;
                GridFiles.ItemsSource = _rows;

                // History stores the first queued path as the input for the whole batch.
                _history.Record(tool.Id, tool.Title, _rows[0].FilePath, OutputDir, ok > 0,
                    ok > 0 ? $"{ok} 张" : "全部失败");
            }
            catch (Exception ex)
            {
                // Any exception from the pipeline releases the quota and records a failed entry
                // with no output folder.
                QuotaGuard.Release(reservation);
                TxtStatus.Text = "处理失败：" + ex.Message;
                _history.Record(tool.Id, tool.Title, _rows[0].FilePath, null, false, ex.Message);
            }
            finally
            {
                // Runs on every exit path, including the early return for empty watermark text.
                _running = false;
                BtnRun.IsEnabled = true;
            }
        }

        private IProgress<int> BatchProgress() => new Progress<int>(done =>
        {
            // For example, 3 of 4 done gives 0.75; Math.Max stops division by zero on an empty
            // queue, and the 0.99 cap leaves the last step to the completion code. Progress<int>
            // is created on the UI thread, so its callback can touch controls.
            Progress.Value = Math.Min(0.99, done / (double)Math.Max(1, _rows.Count));
            TxtStatus.Text = $"处理中… {done}/{_rows.Count}";
        });

        /// <summary>
        /// An unexpected index falls back to JPEG.
        /// </summary>
        private ImageTargetFormat SelectedFormat() => CmbFormat.SelectedIndex switch
        {
            0 => ImageTargetFormat.Jpeg,
            1 => ImageTargetFormat.Png,
            2 => ImageTargetFormat.Webp,
            3 => ImageTargetFormat.Bmp,
            _ => ImageTargetFormat.Jpeg
        };

        /// <summary>
        /// Index 0, or any unexpected index, gives white.
        /// </summary>
        private SkiaSharp.SKColor SelectedBackground() => CmbBackground.SelectedIndex switch
        {
            1 => new SkiaSharp.SKColor(0, 0, 0),
            2 => SkiaSharp.SKColors.Transparent,
            _ => new SkiaSharp.SKColor(255, 255, 255)
        };

        /// <summary>
        /// Text is trimmed and parsed with the current culture; bad input gives the fallback, and
        /// values are not range-checked here.
        /// </summary>
        private static int ParseInt(TextBox box, int fallback)
            => int.TryParse(box.Text?.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int v) ? v : fallback;

        private static double ParseDouble(TextBox box, double fallback)
            => double.TryParse(box.Text?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double v) ? v : fallback;

        /// <summary>
        /// Zero or negative sizes show a dash; 1536 bytes gives "1.5 KB", and 1048576 bytes gives
        /// "1.0 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "—";
            if (bytes < 1024) return $"{bytes} B";
            double kb = bytes / 1024.0;
            return kb < 1024 ? $"{kb:F1} KB" : $"{kb / 1024:F1} MB";
        }

        // ------------------------------------------------------------ 文件行模型

        private sealed class ImageRow
        {
            /// <summary>
            /// Size and dimensions are read once, when the file is added; if Identify returns null,
            /// the dimension text shows the unreadable message.
            /// </summary>
            public ImageRow(string filePath)
            {
                FilePath = filePath;
                FileName = Path.GetFileName(filePath);
                SizeText = ImageWorkbenchView.FormatBytes(new FileInfo(filePath).Length);
                (int Width, int Height)? info = SkiaImage.Identify(filePath);
                DimensionText = info == null ? "无法读取" : $"{info.Value.Width}×{info.Value.Height}";
            }

            public string FilePath { get; }
            public string FileName { get; }
            public string DimensionText { get; }
            public string SizeText { get; }
            /// <summary>
            /// The grid is not notified when this changes; OnRunClick rebinds GridFiles after
            /// setting it.
            /// </summary>
            public string StatusText { get; set; } = "待处理";
        }
    }
}
