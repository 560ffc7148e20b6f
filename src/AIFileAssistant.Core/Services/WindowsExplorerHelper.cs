/*
 * Opens Windows Explorer on a path. An existing file is selected in its folder and an existing
 * directory is opened. Any other path, a non-Windows system or a caught exception returns false.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace AIFileAssistant.Core.Services;

/// <summary>在 Windows 资源管理器中定位文件（/select）或打开文件夹；其他系统或失败时返回 false。</summary>
public static class WindowsExplorerHelper
{
    public static bool RevealInExplorer(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            var arguments = File.Exists(fullPath) ? $"/select,\"{fullPath}\""
                : Directory.Exists(fullPath) ? $"\"{fullPath}\""
                : null;
            if (arguments is null)
            {
                return false;
            }

            // The process handle is disposed at once, so true means only that Explorer was
            // launched.
            using var process = Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
