/*
 * Fills a placeholder page for a tool that is not ready. It shows the tool's title and subtitle,
 * plus its planned note, or a fixed message when that note is blank. It then lists up to three
 * other ready tools as alternatives. Clicking an alternative passes it to the hosting window's
 * view model open-tool command.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIFileAssistant.App.ViewModels;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.App.Views;

/// <summary>
/// 未落地工具页：读取 <see cref="ToolDefinition"/> 的统一占位说明，列出同类已就绪的替代工具。
/// 可点击替代项直接跳转。
/// </summary>
public partial class ToolPlaceholderView : UserControl
{
    public ToolPlaceholderView(ToolDefinition tool)
    {
        InitializeComponent();
        TxtTitle.Text = tool.Title;
        TxtSubtitle.Text = tool.Subtitle;
        TxtReason.Text = string.IsNullOrWhiteSpace(tool.PlannedNote)
            ? "该工具尚未在 Windows 端接入核心引擎。"
            : tool.PlannedNote;
        ListAlternatives.ItemsSource = BuildAlternatives(tool);
    }

    /// <summary>
    /// OrderBy is stable, so the list is ready tools from the same category in AllTools order, then
    /// others. For example, two same-category tools plus five others give those two and then the
    /// first other.
    /// </summary>
    private static IReadOnlyList<ToolDefinition> BuildAlternatives(ToolDefinition tool) =>
        ToolDefinition.AllTools
            .Where(t => t.IsReady && t.Id != tool.Id)
            .OrderBy(t => t.Category == tool.Category ? 0 : 1)
            .Take(3)
            .ToList();

    private void OnAlternativeClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ToolDefinition alternative })
        {
            return;
        }

        // Nothing opens unless the view sits in a window whose DataContext is a MainViewModel.
        if (Window.GetWindow(this)?.DataContext is MainViewModel vm)
        {
            vm.OpenToolCommand.Execute(alternative);
        }
    }
}
