namespace AIFileAssistant.Core.Models;

public enum StartupItemType
{
    RunUser,
    RunGlobal,
    StartupFolderUser,
    StartupFolderGlobal,
    TaskScheduler,
}

/// <summary>一个开机启动项。Name 对计划任务是任务路径；TargetPath 对启动文件夹项是文件路径。</summary>
public sealed record StartupItem(string Name, string Command, string TargetPath, StartupItemType Type, bool IsEnabled);
