/*
 * Tests SystemMonitorService on the host running the tests. Disk figures must match the root
 * drive, CPU must be reported as unavailable and network speeds as zero. Top processes must be
 * sorted by working set, per-process CPU must show up between two calls, and termination must
 * report success only once. It uses "/" and the sleep command, so it needs a Unix-like host.
 */
using System.Diagnostics;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class SystemMonitorServiceTests
{
    [Fact]
    public async Task SnapshotReportsSystemDiskAndProcessesSortByMemory()
    {
        var service = new SystemMonitorService();
        var drive = new DriveInfo("/");

        var snapshot = await service.FetchSnapshotAsync();

        Assert.Equal(drive.TotalSize, snapshot.DiskTotalBytes);
        Assert.InRange(snapshot.DiskUsedBytes, 1, snapshot.DiskTotalBytes);
        Assert.False(snapshot.CpuAvailable);
        Assert.Equal((0L, 0L), (snapshot.NetworkDownloadSpeedBps, snapshot.NetworkUploadSpeedBps));

        var top = service.GetTopProcesses(3);
        Assert.InRange(top.Count, 1, 3);
        Assert.Equal(top.OrderByDescending(p => p.WorkingSetBytes), top);

        // The first call gives a starting sample. The busy loop then spends 300 ms of CPU, so the
        // next call should show this process above zero.
        service.GetTopProcesses(int.MaxValue);
        var spin = Stopwatch.StartNew();
        while (spin.ElapsedMilliseconds < 300) { }
        var self = Assert.Single(service.GetTopProcesses(int.MaxValue), p => p.Id == Environment.ProcessId);
        Assert.True(self.CpuPercent > 0);
    }

    [Fact]
    public void TerminatesARunningProcessAndFailsForOneThatIsGone()
    {
        using var child = Process.Start("sleep", "30");
        var service = new SystemMonitorService();

        Assert.True(service.TerminateProcess(child.Id));
        Assert.True(child.HasExited);
        // The child has already exited, so a second terminate must return false.
        Assert.False(service.TerminateProcess(child.Id));
    }
}
