namespace AIFileAssistant.Core.Models;

/// <summary>卸载注册表中带卸载命令的一个应用。</summary>
public sealed record InstalledAppItem(
    string DisplayName,
    string DisplayVersion,
    string Publisher,
    string InstallLocation,
    long EstimatedSizeBytes,
    string UninstallString);

public enum AppResidualType
{
    LocalData,
    RoamingData,
    ProgramData,
    Registry,
    StartMenu,
    InstallFolder,
}

/// <summary>应用的一处残留：目录，或 Registry 类型时为 HKEY_CURRENT_USER 下的注册表键路径。</summary>
public sealed record AppResidualItem(string Path, string Description, AppResidualType Type, long EstimatedSizeBytes, bool IsSelected);
