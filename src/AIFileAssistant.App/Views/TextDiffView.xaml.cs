/*
 * Shows a line-by-line comparison of two texts that are typed, pasted or loaded from files,
 * recomputing it on every edit. Both inputs go through Recompute, which can first normalize
 * whitespace, asks TextDiffService for diff lines, keeps them in _lines, and binds DiffRow
 * wrappers to the list. The copy action reads the same _lines, takes a quota reservation, and
 * writes a history entry only after the clipboard write succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using Microsoft.Win32;

namespace AIFileAssistant.App.Views;

public partial class TextDiffView : UserControl
{
    private readonly TextDiffService _service = new();
    private readonly ProcessingHistoryStore _history = new();

    /// <summary>
    /// Latest successful diff result, shared by Recompute and the copy handler; it starts empty, so
    /// copying before any comparison shows the no-result message.
    /// </summary>
    private IReadOnlyList<TextDiffLine> _lines = Array.Empty<TextDiffLine>();
    /// <summary>
    /// Flipped on each toggle event rather than read from the control, so it tracks the toggle only
    /// as long as each change raises OnToggleIgnoreWhitespace once.
    /// </summary>
    private bool _ignoreWhitespace;

    public TextDiffView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both text boxes use this handler, so every keystroke and every programmatic Text assignment,
    /// including file loads, recomputes the diff.
    /// </summary>
    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        Recompute();
    }

    private void OnToggleIgnoreWhitespace(object sender, RoutedEventArgs e)
    {
        _ignoreWhitespace = !_ignoreWhitespace;
        TxtStatus.Text = _ignoreWhitespace ? "已忽略空白差异" : "已按原样比对";
        Recompute();
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        // Clearing the boxes can itself trigger Recompute through TextChanged. The explicit resets
        // below still leave the list and summary empty when a box was already empty and no event
        // fires.
        TxtOriginal.Text = string.Empty;
        TxtModified.Text = string.Empty;
        _lines = Array.Empty<TextDiffLine>();
        ListDiff.ItemsSource = null;
        TxtSummary.Text = "等待输入";
    }

    private async void OnLoadOriginalClick(object sender, RoutedEventArgs e)
    {
        await LoadIntoAsync(TxtOriginal);
    }

    private async void OnLoadModifiedClick(object sender, RoutedEventArgs e)
    {
        await LoadIntoAsync(TxtModified);
    }

    private async System.Threading.Tasks.Task LoadIntoAsync(TextBox target)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要比对的文本文件",
            Filter = "文本文件|*.txt;*.csv;*.json;*.xml;*.log;*.ini;*.md;*.yaml;*.yml|所有文件|*.*"
        };
        // ShowDialog returns a nullable bool, so comparing against true treats both cancel and
        // null as "do nothing".
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Assigning Text raises TextChanged, which runs the diff. The file is always decoded
            // as UTF-8, and read errors surface in a message box instead of propagating out of the
            // async void caller.
            target.Text = await File.ReadAllTextAsync(dialog.FileName, Encoding.UTF8);
            TxtStatus.Text = "已载入 " + Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("读取失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Recompute()
    {
        // A null Text is coalesced to empty, so the empty-input check below sees null and "" the
        // same way.
        var originalText = _ignoreWhitespace ? NormalizeWhitespace(TxtOriginal.Text) : (TxtOriginal.Text ?? string.Empty);
        var modifiedText = _ignoreWhitespace ? NormalizeWhitespace(TxtModified.Text) : (TxtModified.Text ?? string.Empty);

        // When both sides are empty, the service is not called and the view resets to its waiting
        // state.
        if (originalText.Length == 0 && modifiedText.Length == 0)
        {
            _lines = Array.Empty<TextDiffLine>();
            ListDiff.ItemsSource = null;
            TxtSummary.Text = "等待输入";
            return;
        }

        try
        {
            // _lines is only replaced on success. If the service throws, the previous rows and
            // summary stay on screen, and only the status shows the error.
            _lines = _service.ComputeDiff(originalText, modifiedText);
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "比对失败：" + ex.Message;
            return;
        }

        var rows = new List<DiffRow>();
        foreach (var line in _lines)
        {
            rows.Add(new DiffRow(line));
        }

        ListDiff.ItemsSource = rows;

        var added = _lines.Count(l => l.Type == DiffType.Added);
        var removed = _lines.Count(l => l.Type == DiffType.Removed);
        var changed = _lines.Count(l => l.Type == DiffType.Changed);

        // An empty result from the service is reported as both sides being identical. Otherwise
        // added, removed and changed counts are shown separately. For example, 10 lines with 2
        // Added and 1 Changed give added 2, removed 0, changed 1.
        TxtSummary.Text = _lines.Count == 0
            ? "两侧内容一致"
            : $"共 {_lines.Count} 行 · 新增 {added} · 删除 {removed} · 修改 {changed}";
        TxtStatus.Text = "比对完成";
    }

    /// <summary>
    /// Converts CRLF to LF, trims every line and drops blank ones, so indentation, trailing spaces
    /// and empty lines no longer count as differences. For example, "  a \r\n\r\nb" becomes "a\nb".
    /// Line numbers in the result then refer to these cleaned lines, not the raw input.
    /// </summary>
    private static string NormalizeWhitespace(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var normalized = text.Replace("\r\n", "\n");
        var lines = normalized.Split('\n');
        var cleaned = new List<string>();
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                cleaned.Add(trimmed);
            }
        }

        return string.Join("\n", cleaned);
    }

    private void OnCopyDiffClick(object sender, RoutedEventArgs e)
    {
        if (_lines.Count == 0)
        {
            MessageBox.Show("当前没有差异结果。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var sb = new System.Text.StringBuilder();
        // Unchanged lines are skipped. Changed lines use the "~" marker from the default arm.
        foreach (var line in _lines)
        {
            if (line.Type == DiffType.Unchanged)
            {
                continue;
            }

            var marker = line.Type switch
            {
                DiffType.Added => "+",
                DiffType.Removed => "-",
                _ => "~"
            };
            // The modified text is preferred, so a Changed line copies only its new version. Only
            // when ModifiedText is null does the original text appear.
            sb.AppendLine($"{marker} {line.ModifiedText ?? line.OriginalText}");
        }

        // An empty builder means every line in _lines was Unchanged.
        if (sb.Length == 0)
        {
            MessageBox.Show("两侧内容一致，没有差异可复制。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The reservation is taken only after confirming there is something to copy. A null
        // reservation means the guard declined, and the method returns without copying.
        var reservation = QuotaGuard.TryBegin("text-diff", this);
        if (reservation is null)
        {
            return;
        }

        try
        {
            Clipboard.SetText(sb.ToString());
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            // A failed clipboard write releases the reservation instead of completing it, and no
            // history entry is written.
            QuotaGuard.Release(reservation);
            TxtStatus.Text = "复制失败：" + ex.Message;
            return;
        }
        QuotaGuard.Complete(reservation);
        // Trailing line breaks are trimmed before splitting, so the final newline does not add an
        // empty element. Three appended lines give a count of 3.
        _history.Record("text-diff", "文本差异比对", "（粘贴内容）", null, true, $"{sb.ToString().TrimEnd('\r', '\n').Split('\n').Length} 行差异");
        TxtStatus.Text = "差异已复制到剪贴板";
    }

    /// <summary>单行渲染模型。</summary>
    private sealed class DiffRow
    {
        /// <summary>
        /// Missing line numbers become empty strings, so an Added row shows no original number and
        /// a Removed row shows no modified number.
        /// </summary>
        public DiffRow(TextDiffLine line)
        {
            Type = line.Type;
            OriginalLine = line.LineNumberOriginal?.ToString() ?? string.Empty;
            ModifiedLine = line.LineNumberModified?.ToString() ?? string.Empty;

            Marker = line.Type switch
            {
                DiffType.Added => "+",
                DiffType.Removed => "-",
                DiffType.Changed => "~",
                _ => " "
            };

            // A Changed row shows both versions joined by an arrow. Every other type shows the one
            // side it has, and unchanged rows show the original text.
            DisplayText = line.Type switch
            {
                DiffType.Added => line.ModifiedText,
                DiffType.Removed => line.OriginalText,
                DiffType.Changed => line.OriginalText + "  →  " + line.ModifiedText,
                _ => line.OriginalText
            };

            // Added, Removed and Changed rows get their own fixed light background color.
            // Unchanged rows use a transparent brush.
            RowBackground = line.Type switch
            {
                DiffType.Added => new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9)),
                DiffType.Removed => new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0xEE)),
                DiffType.Changed => new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xE1)),
                _ => Brushes.Transparent
            };
        }

        public DiffType Type { get; }
        public string OriginalLine { get; }
        public string ModifiedLine { get; }
        public string Marker { get; }
        public string DisplayText { get; }
        public Brush RowBackground { get; }
    }
}
