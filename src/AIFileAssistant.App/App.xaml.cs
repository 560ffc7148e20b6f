/*
 * Starts the application as a tray-resident tool launcher and is the single place that really ends
 * the process. OnStartup registers the URL protocol, reads the command line, builds the main
 * window and the tray service, then shows or hides the window. The tray's callbacks all lead into
 * ShowMainWindow or ExitApplication. The _exiting flag is shared with MainWindow's closing
 * handler, which hides the window instead of closing it unless an exit is under way.
 */
using System.Windows;
using System.Windows.Threading;
using AIFileAssistant.Core.Services;
using AIFileAssistant.App.Services;
using AIFileAssistant.App.Views;
using AIFileAssistant.App.ViewModels;

namespace AIFileAssistant.App;

public partial class App : Application
{
    public static TrayService? Tray { get; private set; }
    private string? _startupToolId;
    private bool _startInTray;
    private bool _openSponsorOnStart;
    private bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        RegisterUrlProtocol();
        ParseArguments(e.Args);
        // With explicit shutdown, hiding or closing the main window never ends the process; only
        // the Shutdown call in ExitApplication does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show($"应用程序发生非预期异常:\n{args.Exception.Message}", "Toolverse - 错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the app running after the message box instead of
            // letting it terminate.
            args.Handled = true;
        };

        var settings = TraySettingsStore.Load();
        var window = new MainWindow();
        MainWindow = window;

        // The "__settings__" id is a sentinel that ShowMainWindow turns into navigation to the
        // Settings page rather than opening a tool.
        Tray = new TrayService(
            settings,
            showMainWindow: () => ShowMainWindow(null),
            onQuickTool: toolId => ShowMainWindow(toolId),
            onOpenSettings: () => ShowMainWindow("__settings__"),
            onExit: ExitApplication);
        ApplyJumpList();

        if (_startInTray) window.Hide();
        else window.Show();

        if (!string.IsNullOrEmpty(_startupToolId))
            window.OpenToolById(_startupToolId);

        if (_openSponsorOnStart)
            window.Dispatcher.BeginInvoke(() => SponsorWindow.ShowFrom(window));
    }

    /// <summary>显示主窗口；可选打开指定工具。</summary>
    public void ShowMainWindow(string? toolId)
    {
        if (MainWindow is not MainWindow window) return;
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
        // Switching Topmost on and then off brings the window in front of other windows without
        // leaving it pinned there.
        window.Topmost = true;
        window.Topmost = false;

        if (string.Equals(toolId, "__settings__", StringComparison.Ordinal))
        {
            if (window.DataContext is MainViewModel vm) vm.NavigateCommand.Execute("Settings");
            return;
        }
        if (!string.IsNullOrEmpty(toolId))
            window.OpenToolById(toolId);
    }

    /// <summary>真正退出应用（忽略托盘）。</summary>
    public void ExitApplication()
    {
        // Set before Close so that MainWindow's closing handler lets the close through instead of
        // cancelling it and hiding to the tray.
        _exiting = true;
        Tray?.Dispose();
        Tray = null;
        if (MainWindow is MainWindow w) w.Close();
        Shutdown();
    }

    public bool IsExiting => _exiting;

    private void ParseArguments(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg == "--tray") _startInTray = true;
            else if (arg == "--sponsor") _openSponsorOnStart = true;
            else if (arg == "--tool" && i + 1 < args.Length) { _startupToolId = args[i + 1]; i++; }
            else if (arg.StartsWith("allinonetoolbox://tool/", StringComparison.OrdinalIgnoreCase))
                _startupToolId = arg.Substring("allinonetoolbox://tool/".Length).TrimEnd('/');
        }
    }

    private static void ApplyJumpList()
    {
        try
        {
            var jump = new System.Windows.Shell.JumpList { ShowRecentCategory = false, ShowFrequentCategory = false };
            foreach (var (id, _) in TrayService.QuickTools)
            {
                var def = Core.Models.ToolDefinition.FindById(id);
                // Each quick tool relaunches the executable with "--tool id", which ParseArguments
                // picks up; when the id is not registered, the raw id is used as the title.
                jump.JumpItems.Add(new System.Windows.Shell.JumpTask
                {
                    Title = def?.Title ?? id,
                    Description = $"打开「{def?.Title ?? id}」",
                    Arguments = $"--tool {id}",
                    ApplicationPath = Environment.ProcessPath,
                    IconResourcePath = Environment.ProcessPath,
                    CustomCategory = "常用工具"
                });
            }
            System.Windows.Shell.JumpList.SetJumpList(Current, jump);
            jump.Apply();
        }
        catch { /* 任务栏跳转列表设置失败不影响主功能 */ }
    }

    private static void RegisterUrlProtocol()
    {
        try
        {
            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable)) return;
            // Written under the current user's classes on every start, so no elevation is needed;
            // the quoted "%1" hands the whole link to the app as one argument.
            using var root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\allinonetoolbox");
            if (root == null) return;
            root.SetValue(null, "URL:All-in-One Toolbox Protocol");
            root.SetValue("URL Protocol", string.Empty);
            using var command = root.CreateSubKey(@"shell\open\command");
            command?.SetValue(null, $"\"{executable}\" \"%1\"");
        }
        catch
        {
            // 协议注册只是跨端直达能力，失败不影响主应用启动。
        }
    }
}
