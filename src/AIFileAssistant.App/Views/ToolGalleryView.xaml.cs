/*
 * Shows a gallery of tool cards, and a click on a card asks the main window's view model to open
 * that tool.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIFileAssistant.App.ViewModels;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.App.Views;

public partial class ToolGalleryView : UserControl
{
    public ToolGalleryView()
    {
        InitializeComponent();
    }

    /// <summary>点击工具卡片直接打开对应面板。</summary>
    private void OnToolCardClick(object sender, MouseButtonEventArgs e)
    {
        // The command runs only when the clicked element is bound to a ToolDefinition and the
        // hosting window's DataContext is a MainViewModel. In any other case the click is ignored.
        if (sender is FrameworkElement fe && fe.DataContext is ToolDefinition tool)
        {
            var window = Window.GetWindow(this);
            if (window?.DataContext is MainViewModel vm)
            {
                vm.OpenToolCommand.Execute(tool);
            }
        }
    }
}
