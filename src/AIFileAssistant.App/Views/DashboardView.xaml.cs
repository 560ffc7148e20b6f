/*
 * Calls RefreshPulseAsync on the dashboard view model every two seconds while the control is
 * visible. The visibility handler starts the timer when the control is shown and stops it when it
 * is hidden.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using AIFileAssistant.App.ViewModels;

namespace AIFileAssistant.App.Views;

/// <summary>控制台概览：系统体检与清理、资源快照、常用工具。</summary>
public partial class DashboardView : UserControl
{
    // CPU 与网速要两次采样之间才有值，显示期间像系统监控页一样定时刷新
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    public DashboardView()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await ((DashboardViewModel)Root.DataContext).RefreshPulseAsync();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true) _timer.Start();
            else _timer.Stop();
        };
    }
}
