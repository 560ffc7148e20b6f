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
        data.Write(Path.Combine("Programs", "Acme Tools", "c.bin"), 50);
        var other = data.Write(Path.Combine("Acme", "Other", "keep.bin"), 10);
        var service = new AppUninstallerService();
        var app = new InstalledAppItem("Acme Tools", "1.0", "Acme", Path.Combine(data.Path, "Programs", "Acme Tools"), 0, "");

        var residuals = await service.ScanResidualsAsync(app);

        Assert.Equal(
            new[]
            {
                (Path.Combine(data.Path, "Acme Tools"), 300L, AppResidualType.LocalData),
                (Path.Combine(data.Path, "Acme", "Acme Tools"), 200L, AppResidualType.LocalData),
                (app.InstallLocation, 50L, AppResidualType.InstallFolder),
            },
            residuals.Select(r => (r.Path, r.EstimatedSizeBytes, r.Type)));

        Assert.Equal(550, await service.CleanResidualsAsync(residuals));
        Assert.All(residuals, r => Assert.False(Directory.Exists(r.Path)));
        Assert.True(File.Exists(other));
        Assert.Empty(await service.ScanResidualsAsync(app with { InstallLocation = data.Path }));
    }

    [Theory]
    [InlineData("..")]
    [InlineData("Acme/..")]
    public async Task NamesThatWouldReachTheDataFolderItselfFindNothing(string name)
    {
        using var data = new EnvironmentFolder("XDG_DATA_HOME");
        data.Write("keep.bin", 10);

        Assert.Empty(await new AppUninstallerService().ScanResidualsAsync(new InstalledAppItem(name, "", "", "", 0, "")));
    }
}
