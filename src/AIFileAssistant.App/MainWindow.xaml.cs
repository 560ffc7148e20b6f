/*
 * Hosts the active tool's view and routes window-level input into MainViewModel. Whenever the view
 * model's ActiveTool changes, the content area is rebuilt from the tool id. Closing hides the
 * window to the tray when that is enabled; otherwise it hands off to App.ExitApplication. Drops
 * and keyboard shortcuts are forwarded to view-model commands, and a "open"-host deep link on the
 * command line is opened once the window has loaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using AIFileAssistant.App.ViewModels;
using AIFileAssistant.App.Views;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read from DataContext on every access, so each member sees whatever view model is set at
    /// that moment.
    /// </summary>
    private MainViewModel? ViewModel => DataContext as MainViewModel;

    public MainWindow()
    {
        InitializeComponent();
        // Subscribes only if InitializeComponent has already set a MainViewModel as DataContext.
        if (ViewModel != null)
            ViewModel.PropertyChanged += ViewModelOnPropertyChanged;
        Loaded += OnLoaded;
    }

    public void OpenToolById(string toolId)
    {
        if (string.IsNullOrWhiteSpace(toolId)) return;
        ViewModel?.OpenToolCommand.Execute(toolId);
        // Only brings the window forward when the command actually produced an active tool.
        if (ViewModel?.HasActiveTool == true) Activate();
    }

    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // 点右上角关闭 = 缩到托盘；托盘不可用时才真正退出。
        var app = Application.Current as App;
        // When App.ExitApplication is running, the close is allowed through unchanged.
        if (app != null && app.IsExiting) return;
        var tray = App.Tray;
        if (tray is { Settings.Enabled: true })
        {
            e.Cancel = true;
            Hide();
            tray.ShowMinimizeHint();
        }
        else
        {
            // 关闭过程中不能再次 Close，退出放到关闭事件之后
            e.Cancel = true;
            // ExitApplication itself calls Close, which comes back here with IsExiting already
            // true and so passes.
            Dispatcher.BeginInvoke(() => app?.ExitApplication());
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel != null)
        {
            // Covers a tool that became active before the property-changed subscription could
            // react, leaving the container empty.
            if (ViewModel.ActiveTool != null && ActiveToolContainer.Content == null)
            {
                SwitchActiveToolView();
            }

            TryOpenDeepLinkFromCommandLine();
        }
    }

    private void TryOpenDeepLinkFromCommandLine()
    {
        var link = Environment.GetCommandLineArgs()
            .Skip(1)
            .FirstOrDefault(value => value.StartsWith("allinonetoolbox://", StringComparison.OrdinalIgnoreCase));
        // Only the executable path is skipped; the first argument with the scheme is used and any
        // later ones are ignored.
        if (link == null || !Uri.TryCreate(link, UriKind.Absolute, out var uri)) return;
        if (!string.Equals(uri.Scheme, "allinonetoolbox", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "open", StringComparison.OrdinalIgnoreCase)) return;

        var toolId = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
        if (string.IsNullOrWhiteSpace(toolId)) return;
        ViewModel?.OpenToolCommand.Execute(toolId);
        if (ViewModel?.HasActiveTool == true)
            ViewModel.StatusMessage = $"已从跨端链接打开 {ViewModel.ActiveTool?.Title}";
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ActiveTool))
        {
            SwitchActiveToolView();
        }
    }

    private void SwitchActiveToolView()
    {
        var activeTool = ViewModel?.ActiveTool;
        if (activeTool == null)
        {
            ActiveToolContainer.Content = null;
            return;
        }

        // Tools not marked ready get a placeholder even if their id has a view below.
        if (!activeTool.IsReady)
        {
            ActiveToolContainer.Content = new ToolPlaceholderView(activeTool);
            return;
        }

        // A new view instance is created on each switch; shared workbench views get the id to
        // choose their mode, and unknown ids fall back to the placeholder.
        ActiveToolContainer.Content = activeTool.Id switch
        {
            "batch-rename" => new BatchRenameView(),
            "file-hash" => new FileHashView(),
            "win-system-tweaks" => new SystemTweaksView(),
            "video-slimming" => new VideoSlimmingView(),
            "scan-correct" => new DocumentScanCorrectionView(),
            "text-encoding" => new TextEncodingView(),
            "text-diff" => new TextDiffView(),
            "file-splitter-merger" => new FileSplitterView(),
            "large-file-discovery" => new LargeFileDiscoveryView(),
            "win-app-uninstaller" => new AppUninstallerView(),
            "win-startup-items" => new StartupItemsView(),
            "win-junk-cleaner" => new JunkCleanerView(),
            "win-system-monitor" => new SystemMonitorView(),
            "image-format" or "image-resize" or "image-compress"
                or "app-icon-generator" or "long-image" or "image-watermark-privacy"
                => new ImageWorkbenchView(activeTool.Id),
            "pdf-password" or "image-to-pdf" or "pdf-page-organizer"
                or "pdf-signature-watermark" or "pdf-merge-split"
                => new PdfWorkbenchView(activeTool.Id),
            "privacy-redaction"
                => new PrivacyRedactionView("privacy-redaction"),
            "barcode-generator" or "qr-code"
                => new CodeToolView(activeTool.Id),
            "video-to-gif" or "video-to-audio"
                => new VideoConvertView(activeTool.Id),
            "disk-duplicate-finder"
                => new DuplicateFinderView(),
            "scan-ocr"
                => new OcrView(),
            "image-background-removal" or "background-replacement"
                => new BackgroundView(activeTool.Id),
            "smart-erase"
                => new PrivacyRedactionView("smart-erase"),
            "pdf-compress"
                => new PdfWorkbenchView(activeTool.Id),
            _ => new ToolPlaceholderView(activeTool)
        };
    }

    private void OnOpenSponsorClick(object sender, RoutedEventArgs e)
    {
        SponsorWindow.ShowFrom(this);
    }

    private void OnWindowDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void OnWindowDrop(object sender, DragEventArgs e)
    {
        // 打开的工具自己接收拖入的文件；窗口只在没有打开工具时按类型选工具
        if (ViewModel?.HasActiveTool == true) return;
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // The null-forgiving cast relies on the FileDrop check just above.
            var paths = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            ViewModel?.HandleDroppedFiles(paths);
        }
    }

    // 全局快捷键：Ctrl+1/2/3 导航、Ctrl+F 聚焦搜索、Esc 关闭当前工具。
    // 控件自己处理过的键（如 TextBox）标记为 Handled 的不会冒泡到这里。
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Requires Control alone, so Ctrl+Shift+1 does nothing; any Control-only key returns
        // before the Escape check.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.D1 or Key.NumPad1:
                    ViewModel?.NavigateCommand.Execute(NavigationDestination.Dashboard);
                    e.Handled = true;
                    break;
                case Key.D2 or Key.NumPad2:
                    ViewModel?.NavigateCommand.Execute(NavigationDestination.SystemMonitor);
                    e.Handled = true;
                    break;
                case Key.D3 or Key.NumPad3:
                    ViewModel?.NavigateCommand.Execute(NavigationDestination.AllTools);
                    e.Handled = true;
                    break;
                case Key.F:
                    TxtSearch.Focus();
                    TxtSearch.SelectAll();
                    e.Handled = true;
                    break;
            }
            return;
        }

        if (e.Key == Key.Escape && ViewModel?.HasActiveTool == true)
        {
            // Clearing the active tool raises ActiveTool and so empties the content area through
            // SwitchActiveToolView.
            ViewModel.CloseActiveToolCommand.Execute(null);
            e.Handled = true;
        }
    }
}
