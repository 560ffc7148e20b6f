/*
 * Records for the system monitor: hardware facts, one resource sample with derived percentages,
 * and one process row.
 */
namespace AIFileAssistant.Core.Models;

/// <summary>本机硬件概况：系统版本、架构、处理器名称与物理内存总量。</summary>
public sealed record SystemHardwareInfo(string OsVersion, string Architecture, string CpuName, long TotalPhysicalMemoryBytes);

/// <summary>一次资源采样。CPU 与网速要两次采样之差，首次采样时 CPU 不可用、网速为 0。</summary>
public sealed record SystemResourceSnapshot(
    DateTime Timestamp,
    bool CpuAvailable,
    double CpuUsagePercent,
    long MemoryUsedBytes,
    long MemoryTotalBytes,
    long DiskUsedBytes,
    long DiskTotalBytes,
    long NetworkDownloadSpeedBps,
    long NetworkUploadSpeedBps)
{
    public double MemoryUsagePercent => Percent(MemoryUsedBytes, MemoryTotalBytes);

    public double DiskUsagePercent => Percent(DiskUsedBytes, DiskTotalBytes);

    /// <summary>
    /// Returns 0 when total is 0, so a missing total shows as 0% instead of dividing by zero.
    /// Example: 8 GB used of 16 GB gives 50.
    /// </summary>
    private static double Percent(long used, long total) => total > 0 ? used * 100.0 / total : 0;
}

/// <summary>进程列表的一行；CpuPercent 为两次读取之间的占用，首次为 0。</summary>
public sealed record ProcessResourceInfo(int Id, string Name, long WorkingSetBytes, double CpuPercent, string Description, string CompanyName);
