namespace AIFileAssistant.Core.Tests;

/// <summary>每个测试一个临时目录，测试结束删除。</summary>
public abstract class TempDirectoryTest : IDisposable
{
    protected string Dir { get; } = Directory.CreateTempSubdirectory("core-test-").FullName;

    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>同步回报的进度，测试里不必等线程池回调。</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
