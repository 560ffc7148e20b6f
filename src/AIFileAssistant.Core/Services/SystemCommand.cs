/*
 * Helpers shared by the services. Split breaks a stored command line into program and arguments.
 * RunAsync starts a console program hidden and captures its output. DirectorySize sums file sizes
 * under a folder. Recursive is the enumeration setting for those walks: it does not follow reparse
 * points and skips folders it cannot read.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace AIFileAssistant.Core.Services;

/// <summary>共用的小件：拆分命令行、静默运行系统命令、统计目录大小、递归列文件（不跟随链接，跳过读不了的目录）。</summary>
internal static class SystemCommand
{
    /// <summary>把注册表里的命令行拆成程序与参数：带引号取引号内，否则取到 .exe 为止，再否则取到第一个空格。</summary>
    public static (string File, string Arguments) Split(string command)
    {
        command = command.Trim();
        int end;
        if (command.StartsWith('"'))
        {
            end = command.IndexOf('"', 1);
            // Example: "\"C:\Program Files\App\app.exe\" --tray" gives "C:\Program
            // Files\App\app.exe" and "--tray". With no closing quote, the whole string minus its
            // quotes becomes the file.
            return end < 0 ? (command.Trim('"'), "") : (command[1..end], command[(end + 1)..].Trim());
        }

        end = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        end = end >= 0 ? end + 4 : command.IndexOf(' ');
        // Example: "C:\Tools\app.exe -s" is cut right after ".exe", giving "C:\Tools\app.exe" and
        // "-s". A string that ends at ".exe", or has no ".exe" and no space, is returned whole
        // with empty arguments.
        return end < 0 || end >= command.Length ? (command, "") : (command[..end], command[end..].Trim());
    }

    /// <summary>不弹窗地运行一个命令并等它结束，返回退出码与标准输出（Windows 上按控制台的 OEM 代码页解码）；启动不了时退出码为 -1。</summary>
    public static async Task<(int ExitCode, string Output)> RunAsync(string file, string arguments)
    {
        // The OEM code page comes from the current culture. Off Windows this stays null, which
        // leaves the default decoding.
        var oem = OperatingSystem.IsWindows() ? CodePagesEncodingProvider.Instance.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage) : null;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = oem,
                StandardErrorEncoding = oem,
            });
            if (process is null) return (-1, "");
            // Standard error is drained at the same time as standard output, so a child that fills
            // its error pipe cannot stall while output is being read.
            var error = process.StandardError.ReadToEndAsync();
            var output = await process.StandardOutput.ReadToEndAsync();
            await error;
            await process.WaitForExitAsync();
            return (process.ExitCode, output);
        }
        catch (Win32Exception)
        {
            // Raised when the program cannot be found or started. It is reported as exit code -1,
            // like a null process.
            return (-1, "");
        }
    }

    public static long DirectorySize(string path)
    {
        try
        {
            // Sums the lengths of every reachable file below path. An error on the root folder
            // itself gives 0.
            return new DirectoryInfo(path).EnumerateFiles("*", Recursive).Sum(f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    public static readonly EnumerationOptions Recursive = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };
}
