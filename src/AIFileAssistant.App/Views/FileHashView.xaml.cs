/*
 * Computes hashes for dropped or picked files with the algorithm chosen in the combo box, shows
 * them in a grid, and checks them against a hash the user types in. Drops, the file dialog and
 * algorithm changes all go through ProcessFilesAsync, which fills _results and then refreshes the
 * grid, the history and the match indicator. _results is the state every handler shares, and it
 * always holds only the latest batch. An algorithm change recomputes the same paths without taking
 * a new quota reservation.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

/// <summary>文件哈希单文件/多文件批量校验视图。</summary>
public partial class FileHashView : UserControl
{
    private readonly FileHashService _service = new();
    private readonly ProcessingHistoryStore _history = new();
    /// <summary>
    /// Holds the latest batch only. The grid, the match check and the clipboard copy all read from
    /// it.
    /// </summary>
    private readonly List<FileHashResult> _results = new();

    public FileHashView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Maps combo positions 0–3 to algorithms. Any other index, such as -1 when nothing is
    /// selected, falls back to SHA-256.
    /// </summary>
    private HashAlgorithmType SelectedAlgorithm => CmbAlgorithm.SelectedIndex switch
    {
        0 => HashAlgorithmType.Md5,
        1 => HashAlgorithmType.Sha1,
        2 => HashAlgorithmType.Sha256,
        3 => HashAlgorithmType.Sha512,
        _ => HashAlgorithmType.Sha256
    };

    private void OnFileDragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the Copy effect. Any other data keeps the default effect, so it is
        // refused.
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
            await ProcessFilesAsync(files);
        }
    }

    private async void OnAddFilesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Title = "选择需要校验哈希的文件"
        };

        if (dialog.ShowDialog() == true)
        {
            await ProcessFilesAsync(dialog.FileNames);
        }
    }

    private async void OnAlgorithmChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no earlier results there is nothing to recompute. Distinct stops a path from being
        // hashed twice. chargeQuota is false, so switching algorithms never reserves quota.
        if (_results.Count > 0)
        {
            var paths = _results.Select(r => r.FilePath).Distinct().ToList();
            await ProcessFilesAsync(paths, chargeQuota: false);
        }
    }

    private async Task ProcessFilesAsync(IEnumerable<string> files, bool chargeQuota = true)
    {
        // Paths that no longer exist are skipped silently. If none are left, the method returns
        // before any quota or UI change.
        var filesList = files.Where(File.Exists).ToList();
        if (filesList.Count == 0) return;
        // A reservation is taken only when charging. A null reservation in that case means the
        // quota refused the run, and nothing is computed.
        var reservation = chargeQuota ? QuotaGuard.TryBegin("file-hash", this) : null;
        if (chargeQuota && reservation is null) return;

        TxtStatus.Text = $"正在计算 {filesList.Count} 个文件的哈希值...";
        // The old results are cleared before computing. If the batch throws, _results stays empty.
        _results.Clear();

        IReadOnlyList<FileHashResult> results;
        try
        {
            results = await _service.ComputeBatchAsync(filesList, SelectedAlgorithm);
        }
        catch
        {
            // Gives back the reservation (null when not charging) and rethrows, so the failure
            // still reaches the handler.
            QuotaGuard.Release(reservation);
            throw;
        }

        _results.AddRange(results);
        // The quota is consumed only when at least one hash came back. An empty batch releases it.
        if (_results.Count > 0) QuotaGuard.Complete(reservation);
        else QuotaGuard.Release(reservation);

        EmptyHintPanel.Visibility = Visibility.Collapsed;
        GridResults.Visibility = Visibility.Visible;
        // Resetting to null first makes the grid re-read the list, because a List<T> raises no
        // change notifications.
        GridResults.ItemsSource = null;
        GridResults.ItemsSource = _results;

        TxtStatus.Text = $"计算完成，共校验 {_results.Count} 个文件。";
        if (_results.Count > 0)
        {
            // The first file's path is recorded. The summary holds the algorithm and hash for a
            // single file, or the count and algorithm for a batch.
            _history.Record("file-hash", "文件哈希校验与比对", _results[0].FilePath, null, true,
                _results.Count == 1 ? $"{_results[0].Algorithm} {_results[0].HashString}" : $"批量 {_results.Count} 个文件 · {SelectedAlgorithm}");
        }

        // Re-checks any target already typed against the new hashes.
        UpdateMatchStatus();
    }

    private void OnCompareTargetChanged(object sender, TextChangedEventArgs e)
    {
        UpdateMatchStatus();
    }

    private void UpdateMatchStatus()
    {
        string target = TxtCompareTarget.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(target) || _results.Count == 0)
        {
            TxtMatchResult.Text = "";
            return;
        }

        // Reports success when any one file's hash matches the target according to VerifyMatch.
        bool anyMatch = _results.Any(r => FileHashService.VerifyMatch(r.HashString, target));
        if (anyMatch)
        {
            TxtMatchResult.Text = "✔ 校验一致 (匹配成功)";
            TxtMatchResult.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x10, 0x7C, 0x41));
        }
        else
        {
            TxtMatchResult.Text = "✖ 校验不匹配";
            TxtMatchResult.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD8, 0x3B, 0x01));
        }
    }

    private void OnCopyResultsClick(object sender, RoutedEventArgs e)
    {
        if (_results.Count == 0) return;

        var sb = new System.Text.StringBuilder();
        foreach (var r in _results)
        {
            // One tab-separated line per file: name, algorithm, hash.
            sb.AppendLine($"{r.FileName}\t{r.Algorithm}\t{r.HashString}");
        }
        Clipboard.SetText(sb.ToString());
        System.Windows.MessageBox.Show("校验结果已复制到剪贴板！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
