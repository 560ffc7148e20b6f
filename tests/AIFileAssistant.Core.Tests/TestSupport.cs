/*
 * Shared test plumbing. Each TempDirectoryTest instance gets a fresh temp folder, deleted
 * recursively on Dispose, and xUnit makes a new instance for each test. SyncProgress and
 * ProgressLog handle reports on the caller's thread instead of posting them like Progress<T>.
 */
namespace AIFileAssistant.Core.Tests;

/// <summary>每个测试一个临时目录，测试结束删除。</summary>
public abstract class TempDirectoryTest : IDisposable
{
    protected string Dir { get; } = Directory.CreateTempSubdirectory("core-test-").FullName;

    /// <summary>
    /// Defaults to "out" when a test needs only one output path.
    /// </summary>
    protected string Out(string name = "out") => Path.Combine(Dir, name);

    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>同步回报的进度，测试里不必等线程池回调；并行调用时逐个执行。</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value)
    {
        // Locking serialises concurrent reports, so the callback never runs twice at once.
        lock (this) report(value);
    }
}

/// <summary>线程安全地收集进度；WaitFor 等经同步上下文投递、晚于任务结束才到的回调。</summary>
internal sealed class ProgressLog<T> : IProgress<T>
{
    public List<T> Items { get; } = new();

    public void Report(T value)
    {
        lock (Items)
        {
            Items.Add(value);
        }
    }

    /// <summary>
    /// Polls the condition under the same lock Report uses. It gives up after 5 seconds and returns
    /// false.
    /// </summary>
    public bool WaitFor(Func<List<T>, bool> done) => SpinWait.SpinUntil(() =>
    {
        lock (Items)
        {
            return done(Items);
        }
    }, 5000);
}
