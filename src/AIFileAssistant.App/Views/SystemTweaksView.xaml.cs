/*
 * Backs the system tweaks page, which holds the tray-icon settings and several one-click
 * maintenance actions. On load, the tray controls are filled from the running tray's settings, or
 * from the stored settings when there is no tray. Every change to those controls is mapped back
 * into the settings, which are handed to the tray. The remaining handlers each call one
 * SystemTweaksService operation and report its true or false result in a message box.
 */
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

public partial class SystemTweaksView : UserControl
{
    private readonly SystemTweaksService _service = new();
    /// <summary>
    /// Set while LoadTraySettings fills the controls. The control assignments raise the change
    /// handlers, and this flag stops them from writing back half-loaded values.
    /// </summary>
    private bool _loadingTraySettings;

    public SystemTweaksView()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadTraySettings();
    }

    private void LoadTraySettings()
    {
        _loadingTraySettings = true;
        try
        {
            // Prefers the live settings object of App.Tray, and loads from the store only when no
            // tray exists.
            var s = App.Tray?.Settings ?? AIFileAssistant.App.Services.TraySettingsStore.Load();
            ChkTrayEnabled.IsChecked = s.Enabled;
            // This index mapping must mirror the one in PersistTraySettings and the combo box's
            // item order; any other mode shows as index 0, which reads back as DiskFree.
            CmbTrayMode.SelectedIndex = s.DisplayMode switch
            {
                Services.TrayDisplayMode.MemoryUsed => 1,
                Services.TrayDisplayMode.CpuUsage => 2,
                Services.TrayDisplayMode.IconOnly => 3,
                _ => 0
            };
            // The box is checked when either the saved flag or a registered startup entry says so,
            // so it can appear checked even when StartWithWindows is false.
            ChkStartup.IsChecked = s.StartWithWindows || AIFileAssistant.App.Services.TraySettingsStore.IsStartupRegistered();
        }
        finally
        {
            _loadingTraySettings = false;
        }
    }

    private void PersistTraySettings()
    {
        if (_loadingTraySettings) return;
        // With no tray, the loaded settings are modified but never passed on, because
        // ApplySettings is only called on a non-null tray.
        var s = App.Tray?.Settings ?? AIFileAssistant.App.Services.TraySettingsStore.Load();
        s.Enabled = ChkTrayEnabled.IsChecked == true;
        s.StartWithWindows = ChkStartup.IsChecked == true;
        // Index 0, and any unexpected index such as -1 for no selection, maps to DiskFree.
        s.DisplayMode = CmbTrayMode.SelectedIndex switch
        {
            1 => Services.TrayDisplayMode.MemoryUsed,
            2 => Services.TrayDisplayMode.CpuUsage,
            3 => Services.TrayDisplayMode.IconOnly,
            _ => Services.TrayDisplayMode.DiskFree
        };
        App.Tray?.ApplySettings(s);
    }

    private void OnTraySettingChanged(object sender, RoutedEventArgs e) => PersistTraySettings();

    private void OnTrayModeChanged(object sender, SelectionChangedEventArgs e) => PersistTraySettings();

    private void OnStartupChanged(object sender, RoutedEventArgs e) => PersistTraySettings();

    private void OnToggleCaffeineClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.ToggleButton btn) return;
        // By the time Click fires, the ToggleButton has already flipped IsChecked, so this is the
        // new state.
        bool isActive = btn.IsChecked == true;
        _service.ToggleCaffeine(isActive);
        btn.Content = isActive ? "常亮中 (已激活)" : "开启常亮";
    }

    private async void OnFlushDnsClick(object sender, RoutedEventArgs e)
    {
        var ok = await _service.FlushDnsCacheAsync();
        MessageBox.Show(ok ? "Windows DNS 解析缓存已成功刷新！" : "刷新 DNS 失败或在当前系统受限。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void OnRebuildIconCacheClick(object sender, RoutedEventArgs e)
    {
        var ok = await _service.RebuildIconCacheAsync();
        MessageBox.Show(ok ? "图标缓存已成功清理并触发重建！" : "操作受阻，请确保具备足够权限。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void OnRestartExplorerClick(object sender, RoutedEventArgs e)
    {
        var ok = await _service.RestartExplorerAsync();
        // Only a failure is reported; success shows no dialog.
        if (!ok) MessageBox.Show("重启 Windows 资源管理器失败。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void OnCreateGodModeClick(object sender, RoutedEventArgs e)
    {
        var ok = _service.CreateGodModeShortcut();
        MessageBox.Show(ok ? "已在您的 Windows 桌面上成功创建「上帝模式」快捷入口！" : "未能创建快捷入口。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnOpenSponsorClick(object sender, RoutedEventArgs e)
    {
        SponsorWindow.ShowFrom(this);
    }
}
