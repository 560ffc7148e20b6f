using System.Windows;

namespace AIFileAssistant.App.Views;

public partial class SponsorWindow : Window
{
    public SponsorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// owner 可以是任何 UI 元素或 null；
    /// 只有能解析到真实、已加载的顶层窗口时才设为 Owner，
    /// 否则以独立窗口弹出，避免 WPF 因"关联窗口尚未打开"而抛异常。
    /// </summary>
    public static void ShowFrom(FrameworkElement? owner)
    {
        var window = new SponsorWindow();

        // 自嵌套防护：防止 owner 解析到当前窗口自身（否则会造成自环）
        var parent = owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow;
        if (parent != null && !ReferenceEquals(parent, window) && parent.IsLoaded)
            window.Owner = parent;

        // ShowDialog blocks until this window closes. When Owner is set, the dialog stays above
        // its parent.
        window.ShowDialog();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
