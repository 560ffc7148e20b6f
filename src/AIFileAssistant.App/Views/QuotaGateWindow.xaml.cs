/*
 * Shows the completed-use count and the reset time from a QuotaSnapshot, and offers to open an
 * information page or just close the window.
 */
using System.Diagnostics;
using System.Windows;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Views;

public partial class QuotaGateWindow : Window
{
    private const string LearnMoreUrl = "https://tools.valvafen.org/pro/";

    public QuotaGateWindow(QuotaSnapshot snapshot)
    {
        InitializeComponent();

        TxtUsage.Text = $"今日已用 {snapshot.CompletedUses} / 5 次 · " +
                        $"额度将在 {snapshot.ResetAt:MM-dd HH:mm} 恢复";
    }

    private void OnDismissClick(object sender, RoutedEventArgs e) => Close();

    private void OnLearnMoreClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the address with the default handler.
            Process.Start(new ProcessStartInfo(LearnMoreUrl) { UseShellExecute = true });
        }
        catch
        {
            // If launching fails, the address is shown for manual entry; the window closes either
            // way.
            MessageBox.Show($"请手动访问 {LearnMoreUrl}", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        Close();
    }
}
