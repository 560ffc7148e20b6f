/*
 * Collects files for batch renaming and shows a live preview of the new names with a count of
 * conflicts, rebuilt from the controls on every setting change. Running the rename regenerates the
 * preview from the current settings and passes it to the rename service under a quota reservation.
 * Afterwards it records history and opens Explorer at the first target path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

public partial class BatchRenameView : UserControl
{
    private readonly BatchRenameService _service = new();
    /// <summary>
    /// Keeps insertion order, which is passed as-is to the preview; duplicates are skipped by a
    /// case-sensitive exact path match.
    /// </summary>
    private readonly List<string> _loadedFiles = new();

    public BatchRenameView()
    {
        InitializeComponent();
    }

    private void OnFileDragOver(object sender, DragEventArgs e)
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
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            AddFiles(files);
        }
    }

    private void OnBrowseFilesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择需要批量重命名的文件",
            Multiselect = true
        };

        if (dialog.ShowDialog() == true)
        {
            AddFiles(dialog.FileNames);
        }
    }

    private void AddFiles(IEnumerable<string> files)
    {
        foreach (var f in files)
        {
            // Non-existent paths are silently dropped, and the preview is refreshed even when
            // nothing was added.
            if (File.Exists(f) && !_loadedFiles.Contains(f))
            {
                _loadedFiles.Add(f);
            }
        }
        UpdatePreview();
    }

    private void OnConfigChanged(object sender, RoutedEventArgs e)
    {
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // With no files the service is not called, and the status resets.
        if (_loadedFiles.Count == 0)
        {
            EmptyHintPanel.Visibility = Visibility.Visible;
            GridPreview.Visibility = Visibility.Collapsed;
            TxtStatus.Text = "已就绪";
            return;
        }

        EmptyHintPanel.Visibility = Visibility.Collapsed;
        GridPreview.Visibility = Visibility.Visible;

        var cfg = BuildCurrentConfig();
        var previewItems = _service.GeneratePreview(_loadedFiles, cfg);
        GridPreview.ItemsSource = previewItems;

        // Conflicts are only reported here; they do not stop OnExecuteClick.
        int conflicts = previewItems.Count(p => p.HasConflict);
        TxtStatus.Text = conflicts > 0 
            ? $"已加载 {_loadedFiles.Count} 个文件，存在 {conflicts} 处命名冲突，请检查！" 
            : $"已加载 {_loadedFiles.Count} 个文件，全部名称验证通过。";
    }

    /// <summary>
    /// Reads the mode from the radio buttons, defaulting to sequence numbering when none of the
    /// other three is checked.
    /// </summary>
    private BatchRenameConfiguration BuildCurrentConfig()
    {
        var mode = BatchRenameMode.Sequence;
        if (RbPrefixSuffix.IsChecked == true) mode = BatchRenameMode.PrefixSuffix;
        else if (RbFindReplace.IsChecked == true) mode = BatchRenameMode.FindReplace;
        else if (RbRegex.IsChecked == true) mode = BatchRenameMode.RegexBatch;

        // A failed parse leaves 0, and anything below 1 becomes 1, so "abc" and "-5" both start at
        // 1.
        int.TryParse(TxtStartAt?.Text, out int startAt);
        // Missing or bad text gives 4 digits, which is then clamped to 1..8: "12" becomes 8 and
        // "0" becomes 1.
        int digits = int.TryParse(TxtDigits?.Text, out int parsedDigits) ? parsedDigits : 4;

        // The ?. operators let this run while a control field is still null, falling back to the
        // defaults shown.
        return new BatchRenameConfiguration
        {
            Mode = mode,
            Prefix = TxtParam1?.Text ?? "文件",
            StartAt = Math.Max(1, startAt),
            Digits = Math.Clamp(digits, 1, 8),
            IncludeDate = ChkDate?.IsChecked == true,
            PrefixText = TxtParam1?.Text ?? "",
            FindText = TxtParam1?.Text ?? "",
            RegexPattern = TxtParam1?.Text ?? ""
        };
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        _loadedFiles.Clear();
        UpdatePreview();
    }

    private void OnExecuteClick(object sender, RoutedEventArgs e)
    {
        if (_loadedFiles.Count == 0)
        {
            MessageBox.Show("请先添加需要重命名的文件！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        QuotaReservation? reservation = QuotaGuard.TryBegin("batch-rename", this);
        if (reservation == null)
        {
            return;
        }

        var cfg = BuildCurrentConfig();
        // The preview is rebuilt here from the current controls rather than taken from the grid,
        // so it reflects the settings at the moment of the click.
        var previewItems = _service.GeneratePreview(_loadedFiles, cfg);

        int successCount;
        try
        {
            // If renaming throws, the reservation is released and the exception propagates to the
            // caller.
            successCount = _service.ExecuteRename(previewItems, true);
        }
        catch
        {
            QuotaGuard.Release(reservation);
            throw;
        }
        // Quota is charged only if at least one file succeeded.
        if (successCount > 0) { QuotaGuard.Complete(reservation); } else { QuotaGuard.Release(reservation); }

        MessageBox.Show($"批量重命名副本已成功生成！\n成功生成: {successCount} 个文件", "完成", MessageBoxButton.OK, MessageBoxImage.Information);

        var history = new ProcessingHistoryStore(null);
        // The history input path falls back from the first preview item to the first loaded file,
        // then to an empty string.
        history.Record("batch-rename", "文件批量重命名", previewItems.FirstOrDefault()?.OriginalPath ?? _loadedFiles.FirstOrDefault() ?? "", null, successCount > 0, $"{successCount} 个文件 · {cfg.Mode}");

        // Explorer is opened at the first target path whenever the preview has items, even if no
        // file succeeded.
        if (previewItems.Count > 0)
        {
            WindowsExplorerHelper.RevealInExplorer(previewItems[0].TargetPath);
        }
    }
}
