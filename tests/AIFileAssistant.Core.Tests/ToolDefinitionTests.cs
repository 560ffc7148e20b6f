/*
 * Checks that the tool catalogue holds exactly the IDs that the main window's switch handles. It
 * collects those IDs by reading the switch out of the app's source file.
 */
using System.Text.RegularExpressions;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Tests;

public class ToolDefinitionTests
{
    /// <summary>主窗口按工具 ID 切换面板的那段 switch 里出现的全部 ID。</summary>
    private static HashSet<string> IdsMappedByMainWindow()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "AIFileAssistant.sln"))) dir = dir.Parent!;
        var source = File.ReadAllText(Path.Combine(dir.FullName, "src", "AIFileAssistant.App", "MainWindow.xaml.cs"));
        var start = source.IndexOf("activeTool.Id switch", StringComparison.Ordinal);
        // The slice runs from the switch expression to its discard arm. Only the quoted lowercase
        // IDs in between are collected.
        var block = source[start..source.IndexOf("_ =>", start, StringComparison.Ordinal)];
        return Regex.Matches(block, "\"([a-z0-9-]+)\"").Select(m => m.Groups[1].Value).ToHashSet();
    }

    [Fact]
    public void CatalogueHoldsExactlyTheToolsMainWindowMaps()
    {
        var mapped = IdsMappedByMainWindow();

        Assert.Equal(35, mapped.Count);
        Assert.All(mapped, id => Assert.NotNull(ToolDefinition.FindById(id)));
        Assert.Equal(mapped.OrderBy(id => id), ToolDefinition.AllTools.Select(t => t.Id).OrderBy(id => id));
        Assert.Null(ToolDefinition.FindById("no-such-tool"));
        // Tools whose ID starts with "win-" are exactly the tools that don't count toward the
        // quota.
        Assert.All(ToolDefinition.AllTools, t => Assert.Equal(!t.Id.StartsWith("win-"), t.CountsQuota));
    }
}
