namespace AIFileAssistant.App.Services;

/// <summary>右下角托盘显示模式。</summary>
public enum TrayDisplayMode
{
    /// <summary>显示主盘剩余容量。</summary>
    DiskFree,
    /// <summary>显示已用内存百分比。</summary>
    MemoryUsed,
    /// <summary>显示 CPU 使用率百分比。</summary>
    CpuUsage,
    /// <summary>仅显示图标。</summary>
    IconOnly,
}
