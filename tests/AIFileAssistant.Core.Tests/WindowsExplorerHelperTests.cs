/*
 * Checks that RevealInExplorer returns false for a path that doesn't exist.
 */
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class WindowsExplorerHelperTests
{
    [Fact]
    public void RevealIsFalseOffWindowsOrForMissingPaths()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        Assert.False(WindowsExplorerHelper.RevealInExplorer(missing));
    }
}
