using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace AIFileAssistant.App.Services;

/// <summary>托盘指示器与开机启动设置。</summary>
public sealed class TraySettings
{
    /// <summary>
    /// These defaults apply when the file is missing, unreadable, or deserializes to null.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public TrayDisplayMode DisplayMode { get; set; } = TrayDisplayMode.DiskFree;
    public bool StartWithWindows { get; set; }
}

/// <summary>
/// 托盘设置存为 %LOCALAPPDATA%/Toolverse/tray.json；
/// 开机启动是 HKCU Run 下的一项，托盘图标开着时以 --tray 启动直接缩在托盘。
/// </summary>
public static class TraySettingsStore
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Toolverse";

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolverse", "tray.json");

    public static TraySettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<TraySettings>(File.ReadAllText(FilePath)) ?? new TraySettings()
                : new TraySettings();
        }
        catch
        {
            // 设置文件损坏时按默认设置启动
            return new TraySettings();
        }
    }

    public static void Save(TraySettings settings)
    {
        // The folder is created first, since a fresh profile has none. Each save replaces the
        // whole file.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
    }

    public static bool IsStartupRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // Any value under this name counts, whatever command it holds.
        return key?.GetValue(RunValueName) != null;
    }

    /// <summary>托盘图标关闭时不带 --tray，否则启动后既无窗口也无图标。</summary>
    public static void SetStartupRegistered(bool enabled, bool toTray)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        // The path is quoted so spaces in it do not split the command line, e.g. "C:\Program
        // Files\App\App.exe" --tray.
        if (enabled) key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"" + (toTray ? " --tray" : ""));
        else key.DeleteValue(RunValueName, throwOnMissingValue: false);
    }
}
