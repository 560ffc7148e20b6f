using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

[Collection(EnvironmentCollection.Name)]
public class AppUninstallerServiceTests
{
    [Fact]
    public async Task FindsAndCleansAppNamedFoldersInLocalAppData()
    {
        using var data = new EnvironmentFolder("XDG_DATA_HOME");
        data.Write(Path.Combine("Acme Tools", "cache", "a.bin"), 300);
        data.Write(Path.Combine("Acme", "Acme Tools", "b.bin"), 200);
        var other = data.Write(Path.Combine("Acme", "Other", "keep.bin"), 10);
        var service = new AppUninstallerService();

        var residuals = await service.ScanResidualsAsync(new InstalledAppItem("Acme Tools", "1.0", "Acme", "", 0, ""));

        Assert.Equal(
            new[] { (Path.Combine(data.Path, "Acme Tools"), 300L), (Path.Combine(data.Path, "Acme", "Acme Tools"), 200L) },
            residuals.Select(r => (r.Path, r.EstimatedSizeBytes)));
        Assert.All(residuals, r => Assert.Equal(AppResidualType.LocalData, r.Type));

        Assert.Equal(500, await service.CleanResidualsAsync(residuals));
        Assert.All(residuals, r => Assert.False(Directory.Exists(r.Path)));
        Assert.True(File.Exists(other));
    }

    [Theory]
    [InlineData("")]
    [InlineData("..")]
    [InlineData("Acme/..")]
    public async Task NamesThatWouldReachTheDataFolderItselfFindNothing(string name)
    {
        using var data = new EnvironmentFolder("XDG_DATA_HOME");
        data.Write("keep.bin", 10);

        Assert.Empty(await new AppUninstallerService().ScanResidualsAsync(new InstalledAppItem(name, "", "", "", 0, "")));
    }
}
