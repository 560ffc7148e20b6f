using System.Windows.Controls;

namespace AIFileAssistant.App.Views;

/// <summary>控制台概览：系统体检与清理、资源快照、常用工具。</summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
