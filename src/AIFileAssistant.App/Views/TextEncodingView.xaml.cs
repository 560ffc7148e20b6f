/*
 * Lets the user pick or drop plain-text files, detects each file's encoding, and writes UTF-8
 * copies into a chosen output folder. AddFilesAsync filters incoming paths, asks
 * TextEncodingService to detect each one in turn, and appends EncodingRow entries to _rows, which
 * the grid shows. OnConvertClick walks those rows, converts each into the output directory under a
 * unique name, and records every outcome in the processing history. A quota reservation is taken
 * before converting and is completed only if at least one file succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Services;
using Microsoft.Win32;

namespace AIFileAssistant.App.Views;

public partial class TextEncodingView : UserControl
{
    /// <summary>
    /// The extension filter in AddFilesAsync compares lower-cased extensions against this list, so
    /// ".TXT" and ".txt" both pass.
    /// </summary>
    private static readonly string[] SupportedExtensions =
    {
        ".txt", ".csv", ".json", ".xml", ".log", ".ini", ".md", ".yaml", ".yml", ".tsv", ".conf", ".cfg"
    };

    private readonly TextEncodingService _service = new();
    private readonly ProcessingHistoryStore _history = new();
    /// <summary>
    /// Accumulates across every add, drop and conversion. The grid is bound to this list directly
    /// and refreshed by rebinding.
    /// </summary>
    private readonly List<EncodingRow> _rows = new();

    public TextEncodingView()
    {
        InitializeComponent();
        TxtOutputDir.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "全能工具岛",
            "utf8");
    }

    private string OutputDirectory
    {
        get
        {
            // A blank or whitespace-only box falls back to the default Documents subfolder, and
            // that path is written back to the box so the user sees where output goes.
            var dir = TxtOutputDir.Text?.Trim();
            if (string.IsNullOrWhiteSpace(dir))
            {
                dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "全能工具岛",
                    "utf8");
                TxtOutputDir.Text = dir;
            }

            return dir;
        }
    }

    private void OnFileDragOver(object sender, DragEventArgs e)
    {
        // The Copy effect is set only for file drops. Any other data keeps the default effect.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private async void OnFileDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            await AddFilesAsync(files);
        }
    }

    private async void OnAddFilesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择需要检测编码的文本文件",
            Multiselect = true,
            Filter = "文本与配置文件|*.txt;*.csv;*.json;*.xml;*.log;*.ini;*.md;*.yaml;*.yml;*.tsv;*.conf;*.cfg|所有文件|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            await AddFilesAsync(dialog.FileNames);
        }
    }

    /// <summary>添加文件并同步识别编码。</summary>
    private async System.Threading.Tasks.Task AddFilesAsync(IEnumerable<string> files)
    {
        // Keeps paths that exist, have a supported extension, and are not already listed. Paths
        // are compared case-insensitively, so the same file added again with different casing is
        // skipped.
        var newFiles = files
            .Where(File.Exists)
            .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Where(f => _rows.All(r => !string.Equals(r.FilePath, f, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        if (newFiles.Count == 0)
        {
            TxtStatus.Text = "没有新增可用文件（仅支持纯文本类扩展名）";
            return;
        }

        TxtStatus.Text = $"正在识别 {newFiles.Count} 个文件的编码…";
        // Files are detected one after another. A detection failure still adds a row, carrying the
        // error text in place of a preview, so the file stays visible and can still be sent to
        // conversion.
        foreach (var file in newFiles)
        {
            try
            {
                var detected = await _service.DetectEncodingAsync(file);
                _rows.Add(new EncodingRow(file, detected));
            }
            catch (Exception ex)
            {
                _rows.Add(new EncodingRow(file, detected: null, error: ex.Message));
            }
        }

        EmptyHintPanel.Visibility = Visibility.Collapsed;
        GridFiles.Visibility = Visibility.Visible;
        // Setting ItemsSource to null first forces the grid to re-read _rows, because a List
        // raises no change notifications when rows are added.
        GridFiles.ItemsSource = null;
        GridFiles.ItemsSource = _rows;
        TxtStatus.Text = $"已识别 {_rows.Count} 个文件，确认输出目录后点「开始转码」。";
    }

    private void OnChooseOutputClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择转码结果输出目录"
        };

        if (dialog.ShowDialog() == true)
        {
            TxtOutputDir.Text = dialog.FolderName;
        }
    }

    private async void OnConvertClick(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0)
        {
            MessageBox.Show("请先添加文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A null reservation means the guard declined, and nothing is created or converted. If the
        // output directory cannot be created, the reservation is released before returning.
        var reservation = QuotaGuard.TryBegin("text-encoding", this);
        if (reservation is null)
        {
            return;
        }

        var outputDir = OutputDirectory;
        try
        {
            Directory.CreateDirectory(outputDir);
        }
        catch (Exception ex)
        {
            QuotaGuard.Release(reservation);
            TxtStatus.Text = "无法创建输出目录：" + ex.Message;
            return;
        }

        var success = 0;
        var failed = 0;
        var errors = new List<string>();
        // Tracks names used during this run only. Files already on disk in the output folder are
        // not checked.
        var takenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Iterates a snapshot, because the awaits below let drop or add handlers append to _rows
        // mid-loop, which would otherwise break the enumeration.
        foreach (var row in _rows.ToList())
        {
            try
            {
                // Inserts ".utf8" before the extension. On a clash within this run, a counter
                // starting at 2 is added. Two "a.txt" files from different folders become
                // "a.utf8.txt" and "a.utf8 (2).txt".
                var stem = Path.GetFileNameWithoutExtension(row.FileName) + ".utf8";
                var targetName = stem + Path.GetExtension(row.FileName);
                for (var i = 2; !takenNames.Add(targetName); i++)
                {
                    targetName = $"{stem} ({i}){Path.GetExtension(row.FileName)}";
                }

                var targetPath = Path.Combine(outputDir, targetName);
                // The BOM option is read for each file, and the source encoding argument is passed
                // as null.
                await _service.ConvertToUtf8Async(row.FilePath, targetPath, null, ChkBom.IsChecked == true);
                success++;
                _history.Record("text-encoding", "文本编码转换", row.FilePath, targetPath, true, row.EncodingName);
            }
            catch (Exception ex)
            {
                failed++;
                errors.Add(row.FileName + ": " + ex.Message);
                _history.Record("text-encoding", "文本编码转换", row.FilePath, null, false, ex.Message);
            }
        }

        // A run where any file succeeds consumes the reservation. A run where all files fail
        // releases it.
        if (success > 0)
        {
            QuotaGuard.Complete(reservation);
        }
        else
        {
            QuotaGuard.Release(reservation);
        }

        TxtStatus.Text = $"转码完成：成功 {success} 个，失败 {failed} 个 → {outputDir}";
        if (failed > 0)
        {
            // At most the first 10 error messages are listed, one per line.
            MessageBox.Show(string.Join(Environment.NewLine, errors.Take(10)), "部分文件转码失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>编码识别结果行视图模型。</summary>
    private sealed class EncodingRow
    {
        public EncodingRow(string filePath, EncodingDetectionResult? detected, string? error = null)
        {
            FilePath = filePath;
            var info = new FileInfo(filePath);
            FileName = info.Name;
            SizeText = FormatSize(info.Length);

            // A null detection marks the row as failed, shows a dash for confidence, and puts the
            // error message in the preview column.
            if (detected is null)
            {
                EncodingName = "识别失败";
                ConfidenceText = "—";
                PreviewSnippet = error ?? string.Empty;
            }
            else
            {
                EncodingName = detected.EncodingName;
                // Confidence is a fraction formatted as a whole percentage, so 0.87 shows as about
                // 87%, with culture-dependent spacing.
                ConfidenceText = $"{detected.Confidence:P0}";
                // Line breaks are turned into spaces so the preview stays on one grid line.
                PreviewSnippet = (detected.PreviewSnippet ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            }
        }

        public string FilePath { get; }
        public string FileName { get; }
        public string EncodingName { get; }
        public string ConfidenceText { get; }
        public string SizeText { get; }
        public string PreviewSnippet { get; }

        /// <summary>
        /// Below 1024 bytes, the size is shown in bytes. Larger sizes are divided by 1024 once or
        /// twice with one decimal place, so 1023 gives "1023 B" and 1536 gives "1.5 KB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / 1024.0 / 1024.0:F1} MB";
        }
    }
}
