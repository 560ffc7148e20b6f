namespace AIFileAssistant.Core.Tests;

/// <summary>把环境变量（TMPDIR、XDG_DATA_HOME）指向一个新目录，结束时恢复原值并删除目录。</summary>
internal sealed class EnvironmentFolder : IDisposable
{
    private readonly string _variable;
    private readonly string? _previous;

    public EnvironmentFolder(string variable)
    {
        _variable = variable;
        // The previous value may be null, and restoring null in Dispose removes the variable
        // again.
        _previous = Environment.GetEnvironmentVariable(variable);
        // Path is already set here, because property initialisers run before the constructor body.
        Environment.SetEnvironmentVariable(variable, Path);
    }

    public string Path { get; } = Directory.CreateTempSubdirectory("env-").FullName;

    public string Write(string relativePath, int size, TimeSpan age = default)
    {
        var path = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        // The age backdates the last-write time. The default of zero leaves the file as new.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(_variable, _previous);
        // Recursive delete, so files written in subfolders are removed too.
        Directory.Delete(Path, true);
    }
}

/// <summary>改动进程级环境变量的测试单独运行，不与其他测试并行。</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EnvironmentCollection
{
    public const string Name = "Environment variables";
}
