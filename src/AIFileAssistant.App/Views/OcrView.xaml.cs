/*
 * Lets the user queue image files by dialog or drag-and-drop, run system OCR on them one after
 * another, view each result, copy it and export all results to a text file. The view keeps every
 * queued image in a list of rows and shows that list in the file list. A run fills in each row's
 * text and status text in place. Copy and export then read those stored texts and never re-run
 * recognition. The running flag and the quota reservation keep a run from starting twice and tie
 * quota use to whether anything was recognized.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.App.Services;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using Microsoft.Win32;

namespace AIFileAssistant.App.Views;

/// <summary>图片文字识别工具：批量选图 → 系统 OCR 识别 → 预览/复制/导出为文本。</summary>
public partial class OcrView : UserControl
{
    /// <summary>
    /// Set for the whole run, across every await, so a second click cannot start an overlapping run
    /// over the same rows.
    /// </summary>
    private bool _running;
    private readonly ProcessingHistoryStore _history = new();
    /// <summary>
    /// This is the only store of queued images, and the file list is bound to it directly.
    /// </summary>
    private readonly List<OcrRow> _rows = new();

    public OcrView()
    {
        InitializeComponent();
        // When OCR is unsupported, the run button stays disabled and languages are never queried.
        if (!WindowsOcrService.IsSupported)
        {
            TxtStatus.Text = "系统 OCR 仅在 Windows 10/11 上可用。";
            BtnRun.IsEnabled = false;
            return;
        }

        var langs = WindowsOcrService.AvailableLanguages();
        TxtStatus.Text = langs.Count == 0
            ? "未检测到 OCR 语言包：请到「设置 → 时间和语言 → 语言」安装中文或英文语言包。"
            : "可用识别语言：" + string.Join("、", langs);
    }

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
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            AddFiles((string[])e.Data.GetData(DataFormats.FileDrop));
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择需要识别的图片",
            Multiselect = true,
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp|所有文件|*.*",
        };
        if (dlg.ShowDialog() == true)
            AddFiles(dlg.FileNames);
    }

    /// <summary>
    /// A path is skipped if the file does not exist, its type is not supported, or it is already
    /// queued under any letter case. For example, dropping "A.PNG" when "a.png" is queued adds
    /// nothing.
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        int added = 0;
        foreach (var path in paths.Where(File.Exists))
        {
            if (!ImagePipelineService.IsSupported(path)) continue;
            if (_rows.Any(r => string.Equals(r.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                continue;
            _rows.Add(new OcrRow(path));
            added++;
        }
        // When nothing new was added, the list, selection and status stay as they were.
        if (added == 0) return;
        RefreshList();
        ListFiles.SelectedIndex = _rows.Count - 1;
        TxtStatus.Text = $"已加入 {_rows.Count} 张图片，点「开始识别」。";
    }

    /// <summary>
    /// Clearing the source before reassigning it forces the list to rebuild. Neither the list nor
    /// the rows raise change notifications, so edited rows would otherwise not show.
    /// </summary>
    private void RefreshList()
    {
        ListFiles.ItemsSource = null;
        ListFiles.ItemsSource = _rows;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ListFiles.SelectedItem is OcrRow row)
        {
            TxtResultHeader.Text = $"识别结果 · {row.FileName}";
            TxtResult.Text = string.IsNullOrEmpty(row.Text) ? "尚未识别。" : row.Text;
        }
    }

    private async void OnRunClick(object sender, RoutedEventArgs e)
    {
        // A run with no queued rows returns before any quota is reserved.
        if (_running || _rows.Count == 0) return;
        var tool = ToolDefinition.FindById("scan-ocr");
        if (tool is null) return;

        // A null reservation means the run must not start, so nothing is changed.
        var reservation = QuotaGuard.TryBegin(tool.Id, this);
        if (reservation is null) return;

        _running = true;
        BtnRun.IsEnabled = false;
        int ok = 0;
        try
        {
            // Rows are recognized one at a time, and rows already recognized are done again.
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                row.StatusText = "识别中…";
                RefreshList();
                TxtStatus.Text = $"正在识别 {i + 1}/{_rows.Count}：{row.FileName}";
                var result = await WindowsOcrService.RecognizeAsync(row.FilePath);
                if (result.Success)
                {
                    ok++;
                    row.Text = result.Text;
                    row.StatusText = $"{result.Language} · {result.Lines.Count} 行";
                }
                else
                {
                    // A failed row loses any earlier text, so copy and export skip it.
                    row.Text = "";
                    row.StatusText = result.Error;
                }
                RefreshList();
                ListFiles.SelectedItem = row;
                TxtResult.Text = string.IsNullOrEmpty(row.Text) ? "（未识别到文字）" : row.Text;
            }

            // The quota is used if at least one image succeeds and released otherwise. For
            // example, with 1 of 3 successful, it is completed and the status reads "1/3".
            if (ok > 0) QuotaGuard.Complete(reservation); else QuotaGuard.Release(reservation);
            TxtStatus.Text = ok == 0
                ? "全部识别失败：请确认系统已安装 OCR 语言包，且图片包含清晰文字。"
                : $"识别完成：{ok}/{_rows.Count} 张成功。";
            // Only the first row's path is recorded, with the success count as the summary.
            _history.Record(tool.Id, tool.Title, _rows[0].FilePath, null, ok > 0, $"{ok}/{_rows.Count} 张");
        }
        catch (Exception ex)
        {
            // The reservation cannot be null here, because a null one returned before the try.
            QuotaGuard.Release(reservation!);
            TxtStatus.Text = "识别失败：" + ex.Message;
        }
        finally
        {
            // Resetting in finally re-enables running even after an exception.
            _running = false;
            BtnRun.IsEnabled = true;
        }
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        if (ListFiles.SelectedItem is not OcrRow row || string.IsNullOrEmpty(row.Text))
        {
            MessageBox.Show("当前没有可复制的识别结果。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        System.Windows.Clipboard.SetText(row.Text);
        TxtStatus.Text = "已复制到剪贴板";
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        // Only rows holding recognized text are exported, each under a header with its file name,
        // followed by a blank line.
        var done = _rows.Where(r => !string.IsNullOrEmpty(r.Text)).ToList();
        if (done.Count == 0)
        {
            MessageBox.Show("还没有识别结果可导出。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "导出识别结果",
            Filter = "文本文件|*.txt",
            FileName = $"ocr-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
        };
        if (dlg.ShowDialog() != true) return;

        var sb = new System.Text.StringBuilder();
        foreach (var row in done)
        {
            sb.AppendLine($"=== {row.FileName} ===");
            sb.AppendLine(row.Text);
            sb.AppendLine();
        }
        try
        {
            File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            TxtStatus.Text = $"已导出 {done.Count} 条结果：{dlg.FileName}";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "导出失败：" + ex.Message;
        }
    }

    /// <summary>
    /// A row holds one queued image: its fixed path and name, plus the text and status that each
    /// run overwrites.
    /// </summary>
    private sealed class OcrRow
    {
        public OcrRow(string path)
        {
            FilePath = path;
            FileName = Path.GetFileName(path);
        }
        public string FilePath { get; }
        public string FileName { get; }
        public string Text { get; set; } = "";
        public string StatusText { get; set; } = "待识别";
    }
}
