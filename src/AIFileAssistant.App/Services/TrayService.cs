/*
 * Shows a tray icon whose tooltip is rebuilt every five seconds from a system monitor snapshot,
 * according to the display mode in Settings. The constructor wires the context menu and
 * double-click to caller-supplied callbacks, then calls Show, which sets visibility and starts or
 * stops the timer. ApplySettings replaces Settings, persists it and updates startup registration
 * before calling Show again. RefreshTextAsync reads Settings on every tick, so a mode change shows
 * up on the next refresh. Dispose stops the timer before hiding and releasing the icon.
 */
namespace AIFileAssistant.App.Services;

/// <summary>右下角托盘显示模式。</summary>
public enum TrayDisplayMode
{
    /// <summary>显示主盘剩余容量。</summary>
    DiskFree,
    /// <summary>显示已用内存百分比。</summary>
    MemoryUsed,
    /// <summary>显示 CPU 使用率百分比。</summary>
    CpuUsage,
    /// <summary>仅显示图标。</summary>
    IconOnly,
}

/// <summary>
/// 右下角托盘图标：提示文字按 <see cref="TrayDisplayMode"/> 显示磁盘剩余、内存或 CPU；
/// 右键菜单打开主窗口、常用工具、设置与退出，双击打开主窗口。
/// </summary>
public sealed class TrayService : IDisposable
{
    /// <summary>托盘菜单与任务栏跳转列表里的常用工具。</summary>
    public static IReadOnlyList<(string Id, string Title)> QuickTools { get; } =
        new[] { "image-compress", "pdf-merge-split", "file-hash", "win-junk-cleaner", "win-system-monitor" }
            .Select(id => (id, AIFileAssistant.Core.Models.ToolDefinition.FindById(id)!.Title))
            .ToList();

    private readonly System.Windows.Forms.NotifyIcon _icon;
    /// <summary>
    /// Only runs while the icon is enabled; Show starts and stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly AIFileAssistant.Core.Services.SystemMonitorService _monitor = new();

    public TraySettings Settings { get; private set; }

    public TrayService(TraySettings settings, Action showMainWindow, Action<string> onQuickTool, Action onOpenSettings, Action onExit)
    {
        Settings = settings;

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("打开主窗口", null, (_, _) => showMainWindow());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // The deconstructed id is a fresh variable per iteration, so each menu item's lambda
        // passes its own tool id.
        foreach (var (id, title) in QuickTools)
            menu.Items.Add(title, null, (_, _) => onQuickTool(id));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("设置", null, (_, _) => onOpenSettings());
        menu.Items.Add("退出", null, (_, _) => onExit());

        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Toolverse",
            ContextMenuStrip = menu
        };
        _icon.DoubleClick += (_, _) => showMainWindow();
        // Later refreshes come from this tick handler; the first one is started directly by Show.
        _timer.Tick += async (_, _) => await RefreshTextAsync();
        Show(settings.Enabled);
    }

    /// <summary>保存设置，显示或隐藏图标，并登记或取消开机启动。</summary>
    public void ApplySettings(TraySettings settings)
    {
        Settings = settings;
        TraySettingsStore.Save(settings);
        // Receives both flags, so startup registration can depend on whether the tray itself is
        // enabled.
        TraySettingsStore.SetStartupRegistered(settings.StartWithWindows, settings.Enabled);
        Show(settings.Enabled);
    }

    public void ShowMinimizeHint() =>
        _icon.ShowBalloonTip(3000, "Toolverse", "已缩到托盘，双击图标重新打开；退出请用右键菜单。", System.Windows.Forms.ToolTipIcon.Info);

    private void Show(bool enabled)
    {
        _icon.Visible = enabled;
        if (!enabled)
        {
            // Stopping the timer while hidden avoids fetching snapshots for an invisible tooltip.
            _timer.Stop();
            return;
        }
        _timer.Start();
        // Refreshes at once instead of leaving the default text until the first five-second tick.
        _ = RefreshTextAsync();
    }

    private async Task RefreshTextAsync()
    {
        // Icon-only mode resets the text and skips the snapshot fetch entirely.
        if (Settings.DisplayMode == TrayDisplayMode.IconOnly)
        {
            _icon.Text = "Toolverse";
            return;
        }

        var snapshot = await _monitor.FetchSnapshotAsync();
        // Any mode other than DiskFree and MemoryUsed falls to the CPU branch, which shows a dash
        // when the snapshot reports CPU data unavailable.
        _icon.Text = Settings.DisplayMode switch
        {
            TrayDisplayMode.DiskFree => $"Toolverse · 磁盘剩余 {FormatBytes(snapshot.DiskTotalBytes - snapshot.DiskUsedBytes)}",
            TrayDisplayMode.MemoryUsed => $"Toolverse · 内存 {snapshot.MemoryUsagePercent:F0}%",
            _ => snapshot.CpuAvailable ? $"Toolverse · CPU {snapshot.CpuUsagePercent:F0}%" : "Toolverse · CPU —"
        };
    }

    private static string FormatBytes(long bytes)
    {
        double gb = bytes / 1024.0 / 1024.0 / 1024.0;
        // For example, 3221225472 bytes is 3.0 GB, while 536870912 bytes is 0.5 GB and so falls to
        // the MB branch as "512 MB".
        return gb >= 1 ? $"{gb:F1} GB" : $"{bytes / 1024.0 / 1024.0:F0} MB";
    }

    public void Dispose()
    {
        _timer.Stop();
        _icon.Visible = false;
        _icon.Dispose();
    }
}
