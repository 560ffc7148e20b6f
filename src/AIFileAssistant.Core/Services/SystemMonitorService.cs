/*
 * Produces readings for a resource monitor: hardware info, snapshots of CPU, memory, system disk
 * and network rate, and a top-processes list with per-process CPU. CPU, network and per-process
 * CPU are rates, each computed as the difference from the previous sample this instance stored. So
 * the first call of each reports 0 or no CPU value, and callers must poll repeatedly. One lock
 * guards the stored samples; memory and disk are read outside it because they keep no state.
 * Failed readings fall back to zeros or empty text instead of throwing.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using AIFileAssistant.Core.Models;
using Microsoft.Win32;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 实时资源监控：CPU（kernel32 GetSystemTimes 两次采样之差，仅 Windows）、物理内存（仅 Windows）、系统盘、网速与进程列表。
/// 每个实例记住上一次采样，用来算 CPU、网速与进程 CPU 占用。
/// </summary>
public sealed class SystemMonitorService
{
    private readonly object _lock = new();
    /// <summary>
    /// Raw idle and kernel-plus-user counters from GetSystemTimes. Null until the first sample.
    /// </summary>
    private (long Idle, long Total)? _lastCpu;
    private (long Received, long Sent, DateTime At)? _lastNetwork;
    /// <summary>
    /// Keyed by process id. Each entry is the CPU time and UTC time seen at the previous
    /// GetTopProcesses call.
    /// </summary>
    private readonly Dictionary<int, (TimeSpan Cpu, DateTime At)> _lastProcessCpu = new();

    public SystemHardwareInfo FetchHardwareInfo() => new(
        RuntimeInformation.OSDescription,
        RuntimeInformation.OSArchitecture.ToString(),
        (OperatingSystem.IsWindows() ? ReadCpuName() : null) ?? $"{Environment.ProcessorCount} 核处理器",
        ReadMemory().Total);

    public Task<SystemResourceSnapshot> FetchSnapshotAsync() => Task.Run(() =>
    {
        var now = DateTime.Now;
        var (memoryTotal, memoryAvailable) = ReadMemory();
        var (diskUsed, diskTotal) = ReadSystemDisk();
        lock (_lock)
        {
            // cpu.HasValue tells the snapshot whether a CPU figure exists. It is false off Windows
            // and on the first sample.
            double? cpu = OperatingSystem.IsWindows() ? SampleCpu() : null;
            var (down, up) = SampleNetwork(now);
            return new SystemResourceSnapshot(now, cpu.HasValue, cpu ?? 0,
                memoryTotal - memoryAvailable, memoryTotal, diskUsed, diskTotal, down, up);
        }
    });

    /// <summary>按工作集从大到小的前 count 个进程。</summary>
    public IReadOnlyList<ProcessResourceInfo> GetTopProcesses(int count)
    {
        var processes = Process.GetProcesses();
        try
        {
            var now = DateTime.UtcNow;
            var top = processes
                .Select(p => (Process: p, Memory: Try(() => p.WorkingSet64, -1L)))
                .Where(p => p.Memory >= 0)
                .OrderByDescending(p => p.Memory)
                .Take(count)
                .ToList();
            lock (_lock)
            {
                var result = top.Select(p => Describe(p.Process, p.Memory, now)).ToList();
                // Samples for processes outside this top list are dropped, so a process that
                // re-enters the list shows 0% CPU on its first appearance.
                foreach (var gone in _lastProcessCpu.Keys.Except(result.Select(r => r.Id)).ToList()) _lastProcessCpu.Remove(gone);
                return result;
            }
        }
        finally
        {
            // Every Process object from GetProcesses is disposed, including the ones not returned.
            foreach (var p in processes) p.Dispose();
        }
    }

    /// <summary>结束进程并等它退出；进程不存在、无权限或未能退出时为 false。</summary>
    public bool TerminateProcess(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            process.Kill();
            // True only if the process has exited within 5 seconds after the kill.
            return process.WaitForExit(5000);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return false;
        }
    }

    private ProcessResourceInfo Describe(Process process, long memory, DateTime now)
    {
        var id = process.Id;
        double cpuPercent = 0;
        var cpu = Try(() => process.TotalProcessorTime, TimeSpan.MinValue);
        if (cpu != TimeSpan.MinValue)
        {
            if (_lastProcessCpu.TryGetValue(id, out var last) && now > last.At)
            {
                // Example: 500 ms more CPU time over 1000 ms of wall time on 4 logical processors
                // gives 500 * 100 / 1000 / 4 = 12.5%.
                cpuPercent = Math.Max(0, (cpu - last.Cpu).TotalMilliseconds * 100 / (now - last.At).TotalMilliseconds / Environment.ProcessorCount);
            }
            _lastProcessCpu[id] = (cpu, now);
        }

        // When the main module cannot be read, the description and company fall back to empty
        // strings.
        var version = Try(() => process.MainModule?.FileVersionInfo, null);
        return new ProcessResourceInfo(id, process.ProcessName, memory, cpuPercent,
            version?.FileDescription ?? "", version?.CompanyName ?? "");
    }

    private static T Try<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException or IOException)
        {
            return fallback;
        }
    }

    private static (long Used, long Total) ReadSystemDisk()
    {
        try
        {
            var drive = new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(Environment.SystemDirectory)! : "/");
            // Used space is computed as the total size minus the total free space.
            return (drive.TotalSize - drive.TotalFreeSpace, drive.TotalSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (0, 0);
        }
    }

    /// <summary>物理内存总量与可用量（GlobalMemoryStatusEx，仅 Windows）；读不到时为 0。</summary>
    private static (long Total, long Available) ReadMemory()
    {
        if (!OperatingSystem.IsWindows()) return (0, 0);
        // GlobalMemoryStatusEx expects Length to hold the structure size before the call.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status) ? ((long)status.TotalPhys, (long)status.AvailPhys) : (0, 0);
    }

    [SupportedOSPlatform("windows")]
    private double? SampleCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return null;
        var current = (Idle: idle, Total: kernel + user);
        var last = _lastCpu;
        _lastCpu = current;
        // Kernel time includes idle time, so Total is all elapsed processor time. The first
        // sample, or a total that did not grow, yields null.
        if (last is null || current.Total <= last.Value.Total) return null;
        // Example: if idle grew by 600 and total by 1000, busy is 1 - 600 / 1000 = 0.4, reported
        // as 40%.
        var busy = 1.0 - (double)(current.Idle - last.Value.Idle) / (current.Total - last.Value.Total);
        return Math.Clamp(busy * 100, 0, 100);
    }

    private (long Down, long Up) SampleNetwork(DateTime now)
    {
        long received = 0, sent = 0;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up and not loopback are summed.
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var stats = nic.GetIPStatistics();
                received += stats.BytesReceived;
                sent += stats.BytesSent;
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            return (0, 0);
        }

        var last = _lastNetwork;
        _lastNetwork = (received, sent, now);
        if (last is null || now <= last.Value.At) return (0, 0);
        var seconds = (now - last.Value.At).TotalSeconds;
        // Example: 3,000,000 more bytes received over 2 s gives 1,500,000 bytes per second. A
        // counter that went down gives 0 rather than a negative rate.
        return ((long)(Math.Max(0, received - last.Value.Received) / seconds), (long)(Math.Max(0, sent - last.Value.Sent) / seconds));
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadCpuName() =>
        (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string)?.Trim();

    /// <summary>
    /// Field order and sizes follow the native MEMORYSTATUSEX layout, which sequential layout keeps
    /// for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>
    /// The three counters are 100-nanosecond FILETIME totals, received here as 64-bit integers.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
}
