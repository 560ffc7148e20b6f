/*
 * Reloads MainViewModel's recent-processing list each time the view becomes visible, and clears
 * that list only after a confirmation. Clearing does nothing without a MainViewModel context,
 * reports an empty list instead of asking, and runs ClearRecentCommand only when the user presses
 * OK.
 */
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.App.ViewModels;

namespace AIFileAssistant.App.Views;

public partial class RecentView : UserControl
{
    public RecentView()
    {
        InitializeComponent();
        // 切换工具时本视图会被折叠而不是卸载，
        // 那一刻记录可能已经变了——回来时必须重新从磁盘取。
        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the transition to visible triggers a reload; hiding does nothing.
        if (e.NewValue is true && DataContext is MainViewModel vm) vm.RefreshRecent();
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (!vm.HasRecentItems)
        {
            MessageBox.Show("当前没有记录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show("清空全部处理记录？该操作不影响已生成的文件。", "清空确认", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        vm.ClearRecentCommand.Execute(null);
    }
}
