/*
 * Lists the system's startup entries in a grid and lets the user disable or re-enable the selected
 * one. On load or refresh, ReloadAsync fetches the items from StartupItemsService and wraps each
 * in a display row. It then shows either the grid or an empty hint and writes the enabled and
 * disabled counts. Selecting a row sets the toggle button's label from that item's state. Toggling
 * asks for confirmation and calls the service; on success it records a history entry and reloads,
 * and on failure it shows a likely reason.
 */
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;
using System.Linq;
using System.Collections.Generic;

namespace AIFileAssistant.App.Views;

public partial class StartupItemsView : UserControl
{
    private readonly StartupItemsService _service = new();
    private readonly ProcessingHistoryStore _history = new();
    /// <summary>
    /// Replaced with a new list on every reload, and the grid binds directly to it.
    /// </summary>
    private List<StartupRow> _rows = new();

    public StartupItemsView()
    {
        InitializeComponent();
        // ReloadAsync catches its own exceptions, so this async lambda does not surface load
        // failures; they go to the status text instead.
        Loaded += async (_, _) => await ReloadAsync();
        GridItems.SelectionChanged += OnSelectionChanged;
    }

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        TxtStatus.Text = "正在读取启动项…";
        try
        {
            var items = await _service.GetStartupItemsAsync();
            _rows = items.Select(i => new StartupRow(i)).ToList();
            EmptyHintPanel.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            GridItems.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            GridItems.ItemsSource = null;
            GridItems.ItemsSource = _rows;

            if (_rows.Count == 0)
            {
                TxtStatus.Text = "没有读到任何启动项（可能是权限不足）。";
                return;
            }

            // For example, 10 rows with 7 enabled produce "共 10 项，其中启用 7 项、已禁用 3 项".
            var enabled = _rows.Count(r => r.Model.IsEnabled);
            TxtStatus.Text = $"共 {_rows.Count} 项，其中启用 {enabled} 项、已禁用 {_rows.Count - enabled} 项";
        }
        catch (System.Exception ex)
        {
            TxtStatus.Text = "读取失败：" + ex.Message;
        }
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no selection, or with an item that is not a row, the toggle button is disabled.
        if (GridItems.SelectedItem is not StartupRow row)
        {
            BtnToggle.IsEnabled = false;
            return;
        }

        BtnToggle.IsEnabled = true;
        BtnToggle.Content = row.Model.IsEnabled ? "禁用所选启动项" : "重新启用";
    }

    private async void OnToggleClick(object sender, RoutedEventArgs e)
    {
        if (GridItems.SelectedItem is not StartupRow row) return;

        // The target state is the opposite of the current one. This one flag picks the prompt
        // text, the dialog title, the status wording and the history wording.
        var enable = !row.Model.IsEnabled;
        var result = MessageBox.Show(
            enable
                ? $"重新启用「{row.Name}」？它会在下次开机时自动运行。"
                : $"禁用「{row.Name}」？\n\n命令：{row.Command}\n\n原命令会备份到本工具的数据目录，可随时恢复。",
            enable ? "启用确认" : "禁用确认",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        TxtStatus.Text = $"正在{(enable ? "启用" : "禁用")} {row.Name}…";
        // The wrapped StartupItem is passed, not the display row, so the service works on the
        // model it returned.
        var ok = await _service.ToggleStartupItemAsync(row.Model, enable);
        if (ok)
        {
            _history.Record("win-startup-items", "开机启动项管理", row.Name, null, true, enable ? "已启用" : "已禁用");
            TxtStatus.Text = $"已{(enable ? "启用" : "禁用")} {row.Name}";
            // Reloading re-reads every item's state from the service, so the counts and rows
            // reflect the change; the replaced ItemsSource drops the current selection.
            await ReloadAsync();
        }
        else
        {
            // The reason is inferred only from the item type: RunGlobal entries get the
            // administrator hint, and every other type gets the generic message.
            var reason = row.Model.Type == StartupItemType.RunGlobal
                ? "全局启动项需要以管理员身份运行本工具"
                : "可能是权限不足或该项已被其他程序改动";
            TxtStatus.Text = $"操作失败：{reason}";
        }
    }

    /// <summary>
    /// A read-only display projection of a StartupItem. All of its text is computed once in the
    /// constructor, so a state change only shows after a reload builds new rows.
    /// </summary>
    private sealed class StartupRow
    {
        public StartupRow(StartupItem model)
        {
            Model = model;
            Name = model.Name;
            // Falls back to TargetPath when Command is null, empty or whitespace.
            Command = string.IsNullOrWhiteSpace(model.Command) ? model.TargetPath : model.Command;
            StateText = model.IsEnabled ? "已启用" : "已禁用";
            // Any type not listed here shows its enum name as is.
            TypeText = model.Type switch
            {
                StartupItemType.RunUser => "注册表 · 当前用户",
                StartupItemType.RunGlobal => "注册表 · 全局",
                StartupItemType.StartupFolderUser => "启动文件夹 · 用户",
                StartupItemType.StartupFolderGlobal => "启动文件夹 · 全局",
                StartupItemType.TaskScheduler => "计划任务",
                _ => model.Type.ToString()
            };
        }

        public StartupItem Model { get; }
        public string Name { get; }
        public string Command { get; }
        public string StateText { get; }
        public string TypeText { get; }
    }
}
