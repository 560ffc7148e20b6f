namespace AIFileAssistant.Core.Tests;

/// <summary>Points an environment variable (TMPDIR, XDG_DATA_HOME) at a fresh folder, then restores it and deletes the folder.</summary>
internal sealed class EnvironmentFolder : IDisposable
{
    private readonly string _variable;
    private readonly string? _previous;

    public EnvironmentFolder(string variable)
    {
        _variable = variable;
        _previous = Environment.GetEnvironmentVariable(variable);
        Environment.SetEnvironmentVariable(variable, Path);
    }

    public string Path { get; } = Directory.CreateTempSubdirectory("env-").FullName;

    public string Write(string relativePath, int size, TimeSpan age = default)
    {
        var path = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(_variable, _previous);
        Directory.Delete(Path, true);
    }
}

/// <summary>Tests that change process-wide environment variables run alone, after the parallel ones.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EnvironmentCollection
{
    public const string Name = "Environment variables";
}
