/*
 * Hosts several PDF tools in one WPF control, showing only the options panel that matches the tool
 * id given at construction. Files dropped or picked are checked by type, de-duplicated and queued
 * as rows. In page-organizer mode the first queued PDF is also expanded into editable page rows.
 * The run button dispatches on the tool id to the toolkit or compression service, gates the work
 * through QuotaGuard, and completes or releases the quota depending on success. It then reports
 * the outcome in the status line and records it in the processing history.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AIFileAssistant.App.Services;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using Microsoft.Win32;

namespace AIFileAssistant.App.Views
{
    /// <summary>PDF 工具岛工作区：一套界面承载合并拆分、页面整理、水印、加解密、压缩与图片转 PDF。</summary>
    public partial class PdfWorkbenchView : UserControl
    {
        /// <summary>
        /// Tool id fixed at construction; it drives panel visibility, default names, accepted file
        /// types and which service call the run performs.
        /// </summary>
        private readonly string _toolId;
        private readonly PdfToolkitService _service = new();
        private readonly ProcessingHistoryStore _history = new();
        private readonly List<PdfFileRow> _rows = new();
        private readonly ObservableCollection<PageRow> _pages = new();
        /// <summary>
        /// Guards against re-entry, because OnRunClick is async void and the compress branch yields
        /// to the UI thread while it runs.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Unknown ids still build the view: the title falls back to a generic label, and the
        /// output name to "output.pdf".
        /// </summary>
        public PdfWorkbenchView(string toolId)
        {
            InitializeComponent();
            _toolId = toolId;
            var tool = ToolDefinition.FindById(toolId);
            TxtTitle.Text = tool?.Title ?? "PDF 工具";
            TxtDesc.Text = tool?.Subtitle ?? "";
            TxtOutputDir.Text = DefaultOutputDirectory(toolId);
            TxtOutputName.Text = toolId switch
            {
                "pdf-merge-split" => "merged.pdf",
                "pdf-page-organizer" => "organized.pdf",
                "pdf-signature-watermark" => "watermarked.pdf",
                "pdf-password" => "secured.pdf",
                "image-to-pdf" => "images.pdf",
                "pdf-compress" => "compressed.pdf",
                _ => "output.pdf",
            };
            ConfigurePanels(toolId);
            TxtEmptyHint.Text = toolId == "image-to-pdf" ? "把图片拖到这里，或点右下角「添加文件」" : "把 PDF 拖到这里，或点右下角「添加文件」";
        }

        private void ConfigurePanels(string toolId)
        {
            // Collapses every panel first, so an id that matches no case shows no options panel at
            // all.
            PanelMergeSplit.Visibility = PanelOrganize.Visibility = PanelWatermark.Visibility = PanelPassword.Visibility = PanelImageToPdf.Visibility = PanelCompress.Visibility = Visibility.Collapsed;
            switch (toolId)
            {
                case "pdf-merge-split": PanelMergeSplit.Visibility = Visibility.Visible; break;
                case "pdf-page-organizer": PanelOrganize.Visibility = Visibility.Visible; break;
                case "pdf-signature-watermark": PanelWatermark.Visibility = Visibility.Visible; break;
                case "pdf-password": PanelPassword.Visibility = Visibility.Visible; break;
                case "image-to-pdf": PanelImageToPdf.Visibility = Visibility.Visible; break;
                case "pdf-compress": PanelCompress.Visibility = Visibility.Visible; break;
            }
        }

        /// <summary>
        /// Builds Documents\全能工具岛\&lt;tool folder&gt;; for example, "pdf-compress" gives
        /// Documents\全能工具岛\PDF 压缩.
        /// </summary>
        private static string DefaultOutputDirectory(string toolId)
        {
            var folder = toolId switch
            {
                "pdf-merge-split" => "PDF 合并拆分",
                "pdf-page-organizer" => "PDF 页面整理",
                "pdf-signature-watermark" => "PDF 水印",
                "pdf-password" => "PDF 密码",
                "image-to-pdf" => "图片转 PDF",
                "pdf-compress" => "PDF 压缩",
                _ => "PDF",
            };
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "全能工具岛", folder);
        }

        /// <summary>
        /// A blank or whitespace-only directory box falls back to the tool's default folder rather
        /// than to a relative path.
        /// </summary>
        private string OutputDir => string.IsNullOrWhiteSpace(TxtOutputDir.Text) ? DefaultOutputDirectory(_toolId) : TxtOutputDir.Text;

        private string OutputPath
        {
            get
            {
                // Blank input becomes "output.pdf", and "report" becomes "report.pdf".
                // "Report.PDF" is left as is because the suffix check ignores case.
                var name = string.IsNullOrWhiteSpace(TxtOutputName.Text) ? "output.pdf" : TxtOutputName.Text.Trim();
                if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";
                return Path.Combine(OutputDir, name);
            }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the copy effect; other data leaves the drag unhandled, so it
            // shows no drop cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effects = DragDropEffects.Copy; e.Handled = true; }
        }

        private void OnFileDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                AddFiles((string[])e.Data.GetData(DataFormats.FileDrop));
        }

        private void OnAddFilesClick(object sender, RoutedEventArgs e)
        {
            var imageMode = _toolId == "image-to-pdf";
            var dialog = new OpenFileDialog { Multiselect = true, Title = imageMode ? "选择图片" : "选择 PDF" };
            dialog.Filter = imageMode ? "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp|所有文件|*.*" : "PDF 文件|*.pdf|所有文件|*.*";
            if (dialog.ShowDialog() == true) AddFiles(dialog.FileNames);
        }

        /// <summary>
        /// Paths that no longer exist are skipped silently, and so are files of the wrong type for
        /// the mode. Duplicates are also skipped, compared as paths without regard to case.
        /// </summary>
        private void AddFiles(IEnumerable<string> paths)
        {
            var imageMode = _toolId == "image-to-pdf";
            var added = 0;
            foreach (var path in paths.Where(File.Exists))
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (imageMode ? !ImagePipelineService.IsSupported(path) : ext != ".pdf") continue;
                if (_rows.Any(r => string.Equals(r.FilePath, path, StringComparison.OrdinalIgnoreCase))) continue;
                _rows.Add(new PdfFileRow(path, imageMode));
                added++;
            }
            // Nothing was accepted, so the empty hint and the grids stay as they were.
            if (added == 0) return;
            EmptyHintPanel.Visibility = Visibility.Collapsed;
            GridFiles.Visibility = Visibility.Visible;
            // Clearing ItemsSource before reassigning makes the grid pick up rows added to the
            // plain List, which raises no change notifications.
            GridFiles.ItemsSource = null;
            GridFiles.ItemsSource = _rows;
            // Any batch that adds files rebuilds the page list from the first queued file, so
            // earlier page edits are replaced by a fresh list.
            if (_toolId == "pdf-page-organizer") BuildPageList(_rows[0].FilePath);
            TxtStatus.Text = $"已加入 {_rows.Count} 个文件";
        }

        private void OnChooseOutputClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "选择输出目录" };
            if (dialog.ShowDialog() == true) TxtOutputDir.Text = dialog.FolderName;
        }

        private void OnMergeSplitModeChanged(object sender, RoutedEventArgs e)
        {
            // Radio-button checked events can fire during InitializeComponent, before later named
            // elements exist, so a null element means initialisation is still in progress.
            if (PanelSplitOptions is null) return;
            PanelSplitOptions.Visibility = RbSplit.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            TxtMergeHint.Text = RbSplit.IsChecked == true ? "拆分只处理队列里的第一个 PDF；表达式支持 1-3, 5, 7-end。" : "队列里的 PDF 会按加入顺序合并成一册；输出文件名在下方填写。";
        }

        private void OnPasswordModeChanged(object sender, RoutedEventArgs e)
        {
            // Same early-initialisation guard as the merge/split handler.
            if (TxtPasswordLabel is null) return;
            var remove = RbRemovePassword.IsChecked == true;
            TxtPasswordLabel.Text = remove ? "当前打开密码：" : "打开密码：";
            TxtOwnerLabel.Visibility = TxtOwnerPassword.Visibility = remove ? Visibility.Collapsed : Visibility.Visible;
            // Switching mode overwrites the output name with that mode's default, discarding a
            // name the user typed.
            TxtOutputName.Text = remove ? "unlocked.pdf" : "secured.pdf";
        }

        /// <summary>为页面整理模式载入页行；每一行的顺序/旋转/去留都可独立编辑。</summary>
        private void BuildPageList(string path)
        {
            // Clearing first means a failed read leaves an empty page list; the status line then
            // carries the error message instead of the page count.
            _pages.Clear();
            try
            {
                var info = PdfToolkitService.Inspect(path, null);
                // Source pages are 1-based. Each row starts kept, unrotated, with Order equal to
                // its position.
                for (var i = 1; i <= info.PageCount; i++) _pages.Add(new PageRow(i) { Order = i });
                GridPages.ItemsSource = null;
                GridPages.ItemsSource = _pages;
                GridPages.Visibility = Visibility.Visible;
                GridFiles.Visibility = Visibility.Collapsed;
                TxtStatus.Text = $"已载入 {info.PageCount} 页，可取消勾选删除、旋转或调整顺序";
            }
            catch (Exception ex) { TxtStatus.Text = "无法读取该 PDF：" + ex.Message; }
        }

        private void OnMovePageUp(object sender, RoutedEventArgs e) => MoveSelected(-1);

        private void OnMovePageDown(object sender, RoutedEventArgs e) => MoveSelected(1);

        /// <summary>
        /// Offset -1 moves up and 1 moves down. At the edges the move is ignored: from index 0 with
        /// -1, the target is -1.
        /// </summary>
        private void MoveSelected(int offset)
        {
            if (GridPages.SelectedItem is not PageRow row) return;
            var index = _pages.IndexOf(row);
            var target = index + offset;
            if (index < 0 || target < 0 || target >= _pages.Count) return;
            _pages.Move(index, target);
            RefreshPageOrder();
            // Re-selects the moved row after the grid is rebound, so repeated clicks keep moving
            // the same page.
            GridPages.SelectedItem = row;
        }

        private void OnDuplicatePage(object sender, RoutedEventArgs e)
        {
            if (GridPages.SelectedItem is not PageRow row) return;
            var index = _pages.IndexOf(row);
            // The copy points at the same source page and keeps its rotation. It is inserted just
            // below and starts kept, so the output contains that page twice.
            _pages.Insert(index + 1, new PageRow(row.SourceIndex) { Rotation = row.Rotation });
            RefreshPageOrder();
        }

        private void OnRotatePage(object sender, RoutedEventArgs e)
        {
            if (GridPages.SelectedItem is not PageRow row) return;
            // Cycles through 0, 90, 180 and 270 degrees; from 270 it goes back to 0.
            row.Rotation = (row.Rotation + 90) % 360;
            RefreshPageOrder();
        }

        private void RefreshPageOrder()
        {
            // Order is renumbered from grid position after every edit, so it always runs 1..Count
            // with no gaps.
            for (var i = 0; i < _pages.Count; i++) _pages[i].Order = i + 1;
            GridPages.ItemsSource = null;
            GridPages.ItemsSource = _pages;
            // The count includes duplicate rows, so it counts page references rather than distinct
            // source pages.
            var kept = _pages.Count(p => p.IsKept);
            TxtStatus.Text = $"共 {_pages.Count} 页引用，保留 {kept} 页";
        }

        private async void OnRunClick(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            if (_rows.Count == 0) { MessageBox.Show("请先加入文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var tool = ToolDefinition.FindById(_toolId);
            if (tool is null) return;
            // A null result means the quota check declined. Every later path must either Complete
            // or Release this token.
            var quota = QuotaGuard.TryBegin(tool.Id, this);
            if (quota is null) return;

            _running = true;
            BtnRun.IsEnabled = false;
            Progress.IsIndeterminate = true;
            TxtStatus.Text = "处理中…";
            try
            {
                // Split fills batch, while every other mode fills primary; the results merge below
                // with batch taking precedence.
                PdfOperationResult primary = null;
                IReadOnlyList<PdfOperationResult> batch = null;
                string? summary = null;
                switch (_toolId)
                {
                    case "pdf-merge-split":
                        if (RbSplit.IsChecked == true)
                            batch = _service.Split(_rows[0].FilePath, TxtPageRange.Text, OutputDir);
                        else
                            primary = _service.Merge(_rows.Select(r => r.FilePath).ToList(), OutputPath);
                        break;
                    case "pdf-page-organizer":
                        // Only kept rows are sent, in their current grid order, so unchecked rows
                        // are dropped and duplicates repeat their source page.
                        var plan = _pages.Where(p => p.IsKept).Select(p => new PdfPagePlan(p.SourceIndex, p.Rotation)).ToList();
                        primary = _service.Organize(_rows[0].FilePath, plan, OutputPath);
                        break;
                    case "pdf-signature-watermark":
                        var text = TxtWatermarkText.Text?.Trim() ?? "";
                        if (string.IsNullOrEmpty(text))
                        {
                            // This early return happens inside try, so finally still clears
                            // _running and re-enables the button; the quota is released here by
                            // hand.
                            QuotaGuard.Release(quota);
                            Progress.IsIndeterminate = false;
                            TxtStatus.Text = "请输入水印文字。";
                            MessageBox.Show("请输入水印文字。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        var png = WatermarkRenderer.RenderPng(text);
                        var layout = CmbWatermarkPosition.SelectedIndex switch
                        {
                            1 => PdfWatermarkLayout.Single,
                            2 => PdfWatermarkLayout.TopLeft,
                            3 => PdfWatermarkLayout.BottomRight,
                            _ => PdfWatermarkLayout.Tile,
                        };
                        // The scale box is a percentage, so the default 35 becomes 0.35. The
                        // position box maps index 0 and unknown indexes to tiling.
                        primary = _service.ApplyWatermark(_rows[0].FilePath, png, layout, ParseDouble(TxtWatermarkScale, 35) / 100.0, OutputPath);
                        break;
                    case "pdf-password":
                        primary = RbRemovePassword.IsChecked == true
                            ? _service.RemovePassword(_rows[0].FilePath, TxtUserPassword.Text ?? "", OutputPath)
                            : _service.SetPassword(_rows[0].FilePath, TxtUserPassword.Text, TxtOwnerPassword.Text ?? "", OutputPath);
                        break;
                    case "image-to-pdf":
                        // Indexes 1 and 2 are cast straight to the enum, so their order must match
                        // the enum's values. Any other index uses the enum's default.
                        var preset = CmbPagePreset.SelectedIndex switch
                        {
                            1 or 2 => (PdfPagePreset)CmbPagePreset.SelectedIndex,
                            _ => default(PdfPagePreset),
                        };
                        primary = _service.ImageToPdf(_rows.Select(r => r.FilePath).ToList(), OutputPath, preset, ParseDouble(TxtMargin, 24));
                        break;
                    case "pdf-compress":
                        // Index 1, and any unmatched index, gives 120 DPI.
                        var dpi = CmbDpi.SelectedIndex switch { 0 => 96, 2 => 150, 3 => 200, _ => 120 };
                        var options = new PdfCompressOptions(dpi, (int)ParseDouble(TxtJpegQuality, 70), (int)ParseDouble(TxtCompressMaxEdge, 1800));
                        // Progress<T> captures the UI context when it is created here, so the
                        // callback may set TxtStatus directly while compression runs.
                        var progress = new Progress<(int Done, int Total)>(p => TxtStatus.Text = $"压缩中… 第 {p.Done}/{p.Total} 页");
                        var compressed = await PdfCompressService.CompressAsync(_rows[0].FilePath, OutputPath, options, progress);
                        // The compression result is converted into the common result type so the
                        // shared reporting below handles it.
                        primary = compressed.Success
                            ? PdfOperationResult.Ok(compressed.OutputPath, compressed.Pages)
                            : PdfOperationResult.Fail(compressed.Error);
                        if (compressed.Success) summary = $"压缩完成：{FormatBytes(compressed.InputBytes)} → {FormatBytes(compressed.OutputBytes)}（节省 {compressed.SavedRatio:P0}）";
                        break;
                }

                Progress.IsIndeterminate = false;
                Progress.Value = 1;
                // When neither variable is set, the list is empty, which counts as a failure
                // reported as "未知错误".
                var results = batch ?? (primary is null ? Array.Empty<PdfOperationResult>() : new[] { primary });
                var success = results.Count(r => r.Success);
                // One success anywhere in a batch is enough to consume the quota.
                if (success > 0) QuotaGuard.Complete(quota);
                else QuotaGuard.Release(quota);
                var pages = results.Where(r => r.Success).Sum(r => r.PageCount);
                TxtStatus.Text = success == 0
                    ? "处理失败：" + (results.FirstOrDefault(r => !r.Success)?.Error ?? "未知错误")
                    : summary ?? $"完成：{success} 个文件，共 {pages} 页 → {OutputDir}";
                // Every row gets the same status from the overall outcome, not from its own
                // result.
                foreach (var row in _rows) row.StatusText = success > 0 ? "已处理" : "失败";
                if (GridFiles.Visibility == Visibility.Visible) { GridFiles.ItemsSource = null; GridFiles.ItemsSource = _rows; }
                // History always names the first queued file as the source, whatever the mode.
                _history.Record(tool.Id, tool.Title, _rows[0].FilePath, OutputDir, success > 0, $"{success} 个文件 / {pages} 页");
            }
            catch (Exception ex)
            {
                // The quota is released only here, and the history entry has no output directory.
                QuotaGuard.Release(quota);
                Progress.IsIndeterminate = false;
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
        /// Values up to zero show "0 B". 1536 shows "1.5 KB" and 1048576 shows "1.0 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 B";
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / 1024.0 / 1024.0:F1} MB";
        }

        /// <summary>
        /// Parses with the current culture, so the decimal separator follows system settings. Empty
        /// or invalid text returns the fallback.
        /// </summary>
        private static double ParseDouble(TextBox box, double fallback) =>
            double.TryParse(box.Text?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : fallback;

        /// <summary>
        /// One queued file. Size and page count are read once when the row is built, so later
        /// changes to the file on disk are not shown.
        /// </summary>
        private sealed class PdfFileRow
        {
            public PdfFileRow(string path, bool isImage)
            {
                FilePath = path;
                FileName = Path.GetFileName(path);
                SizeText = FormatBytes(new FileInfo(path).Length);
                PageText = isImage ? "—" : SafePageCount(path);
            }

            public string FilePath { get; }
            public string FileName { get; }
            public string PageText { get; }
            public string SizeText { get; }
            public string StatusText { get; set; } = "待处理";

            private static string SafePageCount(string path)
            {
                // A PDF that cannot be opened still joins the queue; only its page column shows
                // that it could not be read.
                try { return PdfToolkitService.Inspect(path, null).PageCount + " 页"; }
                catch { return "无法读取"; }
            }

            /// <summary>
            /// Formats sizes for the row's own display. It has no zero case, so an empty file shows
            /// "0 B" through the first branch.
            /// </summary>
            private static string FormatBytes(long bytes)
                => bytes < 1024 ? $"{bytes} B" : bytes < 1024 * 1024 ? $"{bytes / 1024.0:F1} KB" : $"{bytes / 1024.0 / 1024.0:F1} MB";
        }

        /// <summary>
        /// One output page reference for the organizer grid. Setters raise change events for the
        /// derived text columns the grid binds to.
        /// </summary>
        private sealed class PageRow : INotifyPropertyChanged
        {
            private int _rotation;
            private int _order;
            private bool _isKept = true;

            public PageRow(int sourceIndex) => SourceIndex = sourceIndex;

            public int SourceIndex { get; }
            public int Order { get => _order; set { _order = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrderText))); } }
            /// <summary>
            /// Raises no event when the value is unchanged. Otherwise it updates both the checkbox
            /// and the "将删除" note.
            /// </summary>
            public bool IsKept { get => _isKept; set { if (_isKept == value) return; _isKept = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsKept))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Note))); } }
            public int Rotation { get => _rotation; set { _rotation = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RotationText))); } }

            public string OrderText => _order.ToString(CultureInfo.InvariantCulture);
            public string RotationText => _rotation == 0 ? "不旋转" : $"{_rotation}°";
            public string Note => _isKept ? "" : "将删除";

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
