/*
 * Lets the user browse the installed applications that AppUninstallerService reports, narrow them
 * with a search box, and act on one selected app. Scanning finds leftover items for that app, and
 * the user can permanently delete the checked ones. The view can also start the app's own
 * uninstall command after confirmation. Three fields hold the state shared between handlers: the
 * loaded rows, the scanned residual rows and the selected app. Scanning and uninstalling need an
 * app to be selected first, and cleaning works only on rows from the last scan. Each clean and
 * each uninstall is written to the processing history.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

/// <summary>应用强力卸载 — 列安装程序 · 残留扫描 · 调系统卸载命令。</summary>
public partial class AppUninstallerView : UserControl
{
    private readonly AppUninstallerService _service = new();
    private readonly ProcessingHistoryStore _history = new(null);

    private List<AppRow> _allApps = new();
    private readonly ObservableCollection<ResidualRow> _residuals = new();
    private InstalledAppItem? _selectedApp;

    public AppUninstallerView()
    {
        InitializeComponent();
        // Loaded can fire again whenever the control is re-added to the visual tree, so the list
        // is re-read each time that happens.
        Loaded += async (_, _) => await ReloadAsync();
    }

    // ── 加载 ──────────────────────────────────────────────────────────────
    private async Task ReloadAsync()
    {
        TxtStatus.Text = "正在读取卸载注册表…";
        // This button is enabled again only through OnAppSelectionChanged, when a row gets
        // selected.
        BtnUninstall.IsEnabled = false;
        try
        {
            var apps = await _service.GetInstalledAppsAsync();
            _allApps = apps.Select(a => new AppRow(a)).ToList();
            // ApplyFilter writes its own status text, which the branches below overwrite with the
            // fuller message. On an exception, the catch block replaces it as well.
            ApplyFilter();

            if (_allApps.Count == 0)
            {
                GridApps.Visibility = Visibility.Collapsed;
                EmptyHintPanel.Visibility = Visibility.Visible;
                TxtEmpty.Text = "没有读到可卸载的应用。";
                TxtStatus.Text = "卸载注册表为空，或当前系统不是 Windows。";
            }
            else
            {
                EmptyHintPanel.Visibility = Visibility.Collapsed;
                GridApps.Visibility = Visibility.Visible;
                TxtStatus.Text = $"已加载 {_allApps.Count} 个应用（含卸载命令），共占用 {FormatBytes(_allApps.Sum(a => a.SizeBytes))}";
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "读取失败：" + ex.Message;
        }
    }

    private async void OnReloadClick(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        var keyword = TxtSearch.Text?.Trim() ?? "";
        var filtered = string.IsNullOrEmpty(keyword)
            ? _allApps
            : _allApps.Where(a => a.DisplayName.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)
                               || a.Publisher.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // If the property is assigned the same list instance (the unfiltered _allApps), the grid
        // does not refresh. Clearing it to null first forces a rebind.
        GridApps.ItemsSource = null;
        GridApps.ItemsSource = filtered;
        TxtStatus.Text = string.IsNullOrEmpty(keyword) ? $"已加载 {_allApps.Count} 个应用" : $"匹配 {filtered.Count} 个应用";
    }

    private void OnAppSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GridApps.SelectedItem is not AppRow row)
        {
            _selectedApp = null;
            BtnUninstall.IsEnabled = false;
            return;
        }
        // Old scan results are dropped only when a different app is picked, so re-selecting the
        // same row keeps them. Clearing the selection (the branch above) also leaves them in
        // place.
        if (row.Model != _selectedApp) { _residuals.Clear(); BtnCleanResidual.IsEnabled = false; }
        _selectedApp = row.Model;
        BtnUninstall.IsEnabled = true;
        TxtResidualHeader.Text = "残留扫描 · " + row.DisplayName;
        TxtStatus.Text = $"已选中 {row.DisplayName}（{row.DisplayVersion}）";
    }

    // ── 残留扫描 ──────────────────────────────────────────────────────────
    private async void OnScanResidualClick(object sender, RoutedEventArgs e)
    {
        if (_selectedApp == null)
        {
            MessageBox.Show("请先在上方列表选中一个应用。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        TxtStatus.Text = "正在扫描 " + _selectedApp.DisplayName + " 的残留…";
        // This handler has no try/catch around the scan.
        var residuals = await _service.ScanResidualsAsync(_selectedApp);

        _residuals.Clear();
        foreach (var r in residuals)
            _residuals.Add(new ResidualRow(r));
        // The same ObservableCollection is reassigned each time, and the grid follows its Clear
        // and Add calls through collection-change notifications.
        GridResiduals.ItemsSource = _residuals;
        BtnCleanResidual.IsEnabled = _residuals.Count > 0;

        TxtStatus.Text = _residuals.Count == 0
            ? _selectedApp.DisplayName + " 没有发现可清理的残留目录"
            : $"发现 {_residuals.Count} 处残留，合计 {FormatBytes(_residuals.Sum(r => r.SizeBytes))}";
    }

    private async void OnCleanResidualClick(object sender, RoutedEventArgs e)
    {
        // Snapshot of the checked rows taken before any awaiting. Checking happens through
        // ResidualRow.IsSelected, which defaults to true.
        var selected = _residuals.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("没有勾选任何残留项。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The preview lists at most six paths, while the count covers all of them. For example,
        // with 10 checked rows the dialog says 10 but shows only the first 6.
        var confirm = MessageBox.Show(
            $"将永久删除 {selected.Count} 个残留目录？\n\n" +
            string.Join(Environment.NewLine, selected.Take(6).Select(r => "· " + r.Path)) +
            "\n\n该操作不可撤销（这些是应用自己的缓存/配置目录）。",
            "清理确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK) return;

        // The freed size shown comes from the service's return value. Every checked row is removed
        // from the list once the call returns.
        var freed = await _service.CleanResidualsAsync(selected.Select(r => r.ToModel()));
        foreach (var r in selected.ToList())
            _residuals.Remove(r);
        BtnCleanResidual.IsEnabled = _residuals.Count > 0;

        TxtStatus.Text = $"已清理 {selected.Count} 处残留，释放 {FormatBytes(freed)}";
        // The selection may have been cleared after scanning, which leaves residual rows in place,
        // so the app name falls back to an empty string.
        _history.Record("win-app-uninstaller", "应用强力卸载", _selectedApp?.DisplayName ?? "",
            null, true, "清理残留 " + FormatBytes(freed));
    }

    // ── 调系统卸载 ────────────────────────────────────────────────────────
    private async void OnUninstallClick(object sender, RoutedEventArgs e)
    {
        if (_selectedApp == null) return;

        // The raw uninstall command is shown so the user sees exactly what will be run.
        var confirm = MessageBox.Show(
            "调用系统卸载程序卸载「" + _selectedApp.DisplayName + "」？\n\n命令：" + _selectedApp.UninstallString,
            "卸载确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK) return;

        var (ok, msg) = await _service.UninstallAsync(_selectedApp);
        TxtStatus.Text = msg;
        // The success flag and message returned by the service are both shown and recorded
        // unchanged.
        _history.Record("win-app-uninstaller", "应用强力卸载", _selectedApp.DisplayName, null, ok, msg);
    }

    /// <summary>
    /// Divides by 1024 per step, and zero or negative sizes display as a dash. For example, 1536
    /// gives 1.5 KB, and 5,368,709,120 gives 5120 MB, which crosses the limit and prints 5.00 GB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "—";
        if (bytes < 1024) return $"{bytes} B";
        double kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:F1} KB";
        double mb = kb / 1024.0;
        return mb < 1024 ? $"{mb:F1} MB" : $"{mb / 1024:F2} GB";
    }

    // ── 行模型 ────────────────────────────────────────────────────────────
    private sealed class AppRow
    {
        public AppRow(InstalledAppItem model)
        {
            Model = model;
            DisplayName = model.DisplayName;
            DisplayVersion = model.DisplayVersion;
            Publisher = model.Publisher;
            InstallLocation = model.InstallLocation;
            SizeBytes = model.EstimatedSizeBytes;
            SizeText = FormatBytes(model.EstimatedSizeBytes);
        }

        public InstalledAppItem Model { get; }
        public string DisplayName { get; }
        public string DisplayVersion { get; }
        public string Publisher { get; }
        public string InstallLocation { get; }
        public long SizeBytes { get; }
        public string SizeText { get; }
    }

    /// <summary>
    /// Grid row for one leftover item. Only IsSelected can change, so it alone raises change
    /// notifications, which keeps the checkbox binding and the value read during cleaning in step.
    /// </summary>
    private sealed class ResidualRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as true, so every found residual comes pre-checked for cleaning.
        /// </summary>
        private bool _isSelected = true;

        public ResidualRow(AppResidualItem item)
        {
            Path = item.Path;
            Description = item.Description;
            SizeBytes = item.EstimatedSizeBytes;
            SizeText = FormatBytes(item.EstimatedSizeBytes);
            Type = item.Type;
            // Any type value not listed, including ones added later, falls through to the last
            // label.
            TypeText = item.Type switch
            {
                AppResidualType.LocalData => "本地缓存",
                AppResidualType.RoamingData => "漫游配置",
                AppResidualType.ProgramData => "全局数据",
                AppResidualType.Registry => "注册表",
                AppResidualType.StartMenu => "开始菜单",
                _ => "主程序",
            };
        }

        public string Path { get; }
        public string Description { get; }
        public long SizeBytes { get; }
        public string SizeText { get; }
        public AppResidualType Type { get; }
        public string TypeText { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skips the notification when the value has not changed.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>
        /// Rebuilds the service model, carrying the row's current check state, to pass to
        /// CleanResidualsAsync.
        /// </summary>
        public AppResidualItem ToModel() => new(Path, Description, Type, SizeBytes, IsSelected);
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
