/*
 * Lists installed programs from the registry Uninstall keys, runs a program's registered uninstall
 * command, then finds and deletes leftover folders and HKCU Software keys named after that
 * program. The installed list merges the 64-bit and 32-bit HKLM views with HKCU and drops entries
 * that repeat both name and version. ScanResidualsAsync builds candidate names from the display
 * name and the install folder name, each also tried under the publisher, and probes them under the
 * per-user and all-users data and Start Menu roots. CleanResidualsAsync acts only on items still
 * marked selected and reports the bytes actually removed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security;
using AIFileAssistant.Core.Models;
using Microsoft.Win32;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 应用卸载：读卸载注册表（仅 Windows）、运行应用自己的卸载命令，并扫描清理以应用命名的残留目录与 HKCU 配置键。
/// </summary>
public sealed class AppUninstallerService
{
    /// <summary>
    /// Relative path opened under both HKLM (two views) and HKCU when reading installed programs.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Registry residuals carry RegistryKey.Name, which begins with this prefix; cleaning strips it
    /// to get a path relative to Registry.CurrentUser and ignores registry items without it.
    /// </summary>
    private const string CurrentUserPrefix = @"HKEY_CURRENT_USER\";

    /// <summary>HKCU\Software 下属于系统的键，应用名碰巧相同也不当残留。</summary>
    private static readonly string[] SystemSoftwareKeys = ["Microsoft", "Classes", "Policies", "Wow6432Node", "Clients"];

    /// <summary>
    /// Off Windows the registry is never touched and the list is empty; the read runs on the thread
    /// pool.
    /// </summary>
    public Task<IReadOnlyList<InstalledAppItem>> GetInstalledAppsAsync() => Task.Run<IReadOnlyList<InstalledAppItem>>(() =>
        OperatingSystem.IsWindows() ? ReadInstalledApps() : Array.Empty<InstalledAppItem>());

    /// <summary>以应用名（或“发布者\应用名”、安装目录名）命名的数据目录、开始菜单目录、残留安装目录与 HKCU\Software 键。</summary>
    public Task<IReadOnlyList<AppResidualItem>> ScanResidualsAsync(InstalledAppItem app) => Task.Run<IReadOnlyList<AppResidualItem>>(() =>
    {
        // Trimming the trailing separator lets "C:\App\" match the shared-folder list and makes
        // GetFileName return "App" instead of an empty string.
        var install = Path.TrimEndingDirectorySeparator(app.InstallLocation.Trim());
        // A relative or shared install location is blanked, so it yields no candidate name (an
        // empty string fails IsPlainName) and no InstallFolder item.
        if (!Path.IsPathFullyQualified(install) || IsSharedFolder(install)) install = "";
        // Example: DisplayName "Foo" and install "C:\Tools\FooApp" give the names Foo and FooApp;
        // names that differ only in case collapse to one.
        var names = new[] { app.DisplayName.Trim(), Path.GetFileName(install) }
            .Where(IsPlainName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each name is tried bare and under the publisher: publisher "Acme" gives Foo, Acme\Foo,
        // FooApp and Acme\FooApp. The publisher folder by itself is never a candidate.
        var relatives = names.SelectMany(n => IsPlainName(app.Publisher.Trim()) ? new[] { n, Path.Combine(app.Publisher.Trim(), n) } : new[] { n }).ToList();

        // Roots probed for every relative name, with the residual type and the description shown
        // to the user.
        var folders = new (Environment.SpecialFolder Root, AppResidualType Type, string Description)[]
        {
            (Environment.SpecialFolder.LocalApplicationData, AppResidualType.LocalData, "本地缓存与数据"),
            (Environment.SpecialFolder.ApplicationData, AppResidualType.RoamingData, "漫游配置"),
            (Environment.SpecialFolder.CommonApplicationData, AppResidualType.ProgramData, "所有用户共享数据"),
            (Environment.SpecialFolder.Programs, AppResidualType.StartMenu, "开始菜单文件夹"),
            (Environment.SpecialFolder.CommonPrograms, AppResidualType.StartMenu, "开始菜单文件夹（所有用户）"),
        };
        var found = new List<AppResidualItem>();
        foreach (var (root, type, description) in folders)
        {
            // GetFolderPath returns an empty string for a folder this system lacks.
            var rootPath = Environment.GetFolderPath(root);
            // Skipping it keeps Path.Combine from producing a relative path that would resolve
            // against the current directory.
            if (rootPath.Length == 0) continue;
            foreach (var relative in relatives)
            {
                // AddFolder records only directories that exist, together with their current size.
                AddFolder(found, Path.Combine(rootPath, relative), type, description);
            }
        }

        // The install folder itself counts only if it passed the fully-qualified and not-shared
        // checks above.
        if (install.Length > 0) AddFolder(found, install, AppResidualType.InstallFolder, "安装目录残留");

        if (OperatingSystem.IsWindows())
        {
            // Stops an app named, say, "Microsoft" from listing HKCU\Software\Microsoft; only bare
            // names can match, since publisher-prefixed ones contain a separator.
            foreach (var relative in relatives.Where(r => !SystemSoftwareKeys.Contains(r, StringComparer.OrdinalIgnoreCase)))
            {
                try
                {
                    // Opened read-only; null means the key does not exist.
                    using var key = Registry.CurrentUser.OpenSubKey(Path.Combine("Software", relative));
                    // Registry items report size 0, and key.Name starts with the HKCU prefix that
                    // CleanResidualsAsync checks for.
                    if (key is not null) found.Add(new AppResidualItem(key.Name, "用户注册表配置", AppResidualType.Registry, 0, true));
                }
                catch (SecurityException)
                {
                    // 无权读取的键不列出。
                }
            }
        }

        // The same path can be found twice, e.g. when the install folder is also a data folder;
        // the first item found is kept.
        return found.DistinctBy(r => r.Path, StringComparer.OrdinalIgnoreCase).ToList();
    });

    /// <summary>删除勾选的残留，返回释放的字节数；被占用而删不掉的文件留下，不计入。</summary>
    public Task<long> CleanResidualsAsync(IEnumerable<AppResidualItem> items) => Task.Run(() =>
    {
        // Sums only directory bytes; registry deletions add nothing.
        long freed = 0;
        foreach (var item in items.Where(i => i.IsSelected))
        {
            try
            {
                if (item.Type == AppResidualType.Registry)
                {
                    // Registry paths outside HKCU are skipped without error.
                    if (OperatingSystem.IsWindows() && item.Path.StartsWith(CurrentUserPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // throwOnMissingSubKey is false, so a key removed since the scan is not an
                        // error.
                        Registry.CurrentUser.DeleteSubKeyTree(item.Path[CurrentUserPrefix.Length..], false);
                    }
                    continue;
                }

                // A folder already gone adds nothing.
                if (!Directory.Exists(item.Path)) continue;
                // Size is measured before deleting so the freed amount can be taken as a
                // difference.
                var before = SystemCommand.DirectorySize(item.Path);
                try
                {
                    Directory.Delete(item.Path, true);
                }
                finally
                {
                    // Runs even when deletion fails partway: 100 MB before with 30 MB left locked
                    // counts 70 MB, and the exception is then swallowed by the catch below.
                    freed += before - (Directory.Exists(item.Path) ? SystemCommand.DirectorySize(item.Path) : 0);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // 正在使用或无权删除的残留跳过。
            }
        }

        return freed;
    });

    /// <summary>运行应用登记的卸载命令并等它结束。</summary>
    public async Task<(bool Success, string Message)> UninstallAsync(InstalledAppItem app)
    {
        // The uninstall command comes from the registry, which exists only on Windows.
        if (!OperatingSystem.IsWindows()) return (false, "卸载应用仅支持 Windows 系统。");
        if (string.IsNullOrWhiteSpace(app.UninstallString)) return (false, $"「{app.DisplayName}」没有登记卸载命令。");

        // The registered command line is split into an executable and its arguments before
        // starting it.
        var (file, arguments) = SystemCommand.Split(app.UninstallString);
        try
        {
            // Shell execution lets an uninstaller that needs elevation raise a UAC prompt; Start
            // can return null when no new process is created.
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true });
            if (process is null) return (false, $"未能启动「{app.DisplayName}」的卸载程序。");
            // Waits with no timeout until the user finishes or cancels the uninstaller.
            await process.WaitForExitAsync();
            // 3010 and 1641 are Windows Installer success codes that require or start a reboot, so
            // they count as success.
            return process.ExitCode is 0 or 3010 or 1641
                ? (true, $"「{app.DisplayName}」的卸载程序已运行完毕，可扫描残留。")
                : (false, $"「{app.DisplayName}」的卸载程序退出代码 {process.ExitCode}，可能已取消或失败。");
        }
        catch (Win32Exception ex)
        {
            // Raised when the executable cannot be found or the elevation prompt is declined.
            return (false, $"未能启动卸载程序：{ex.Message}");
        }
    }

    /// <summary>可以安全拼到数据目录下的单层名字：非空、不是 . 或 ..、不含路径分隔符与非法字符。</summary>
    private static bool IsPlainName(string name) =>
        name.Trim('.').Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOfAny(['/', '\\']) < 0;

    /// <summary>登记错了的安装位置（盘符根、Program Files、用户目录等公共目录）不能当残留删。</summary>
    private static bool IsSharedFolder(string path) => Path.GetDirectoryName(path) is null || new[]
    {
        Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonProgramFiles,
        Environment.SpecialFolder.CommonProgramFilesX86, Environment.SpecialFolder.Windows, Environment.SpecialFolder.UserProfile,
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData,
    }.Any(f => string.Equals(Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(f)), path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Nonexistent paths are ignored; found items start out selected.
    /// </summary>
    private static void AddFolder(List<AppResidualItem> found, string path, AppResidualType type, string description)
    {
        if (Directory.Exists(path)) found.Add(new AppResidualItem(path, description, type, SystemCommand.DirectorySize(path), true));
    }

    /// <summary>
    /// HKLM 64-bit entries come first, so DistinctBy keeps them over identical 32-bit and HKCU
    /// entries; the list is sorted by name ignoring case.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static List<InstalledAppItem> ReadInstalledApps() => new[] { RegistryView.Registry64, RegistryView.Registry32 }
        .SelectMany(view => ReadUninstallKey(RegistryHive.LocalMachine, view))
        .Concat(ReadUninstallKey(RegistryHive.CurrentUser, RegistryView.Default))
        .DistinctBy(a => (a.DisplayName, a.DisplayVersion))
        .OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    [SupportedOSPlatform("windows")]
    private static IEnumerable<InstalledAppItem> ReadUninstallKey(RegistryHive hive, RegistryView view)
    {
        // Results are collected eagerly so both registry keys are disposed before the caller
        // enumerates.
        var apps = new List<InstalledAppItem>();
        using var root = RegistryKey.OpenBaseKey(hive, view);
        // Null when the key is absent; the `?? []` below then skips the loop, so the
        // null-forgiving access inside runs only on an opened key.
        using var uninstall = root.OpenSubKey(UninstallKey);
        foreach (var subName in uninstall?.GetSubKeyNames() ?? [])
        {
            // The try covers each subkey, so one unreadable entry does not drop the rest.
            try
            {
                using var key = uninstall!.OpenSubKey(subName);
                var name = (key?.GetValue("DisplayName") as string)?.Trim();
                var command = (key?.GetValue("UninstallString") as string)?.Trim();
                // Entries lacking a display name or an uninstall command are not listed.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(command)) continue;
                // EstimatedSize is a DWORD in KB; multiplying by 1024L gives bytes without int
                // overflow (2048 gives 2,097,152). A missing or non-int value gives 0.
                apps.Add(new InstalledAppItem(name, key!.GetValue("DisplayVersion") as string ?? "", key.GetValue("Publisher") as string ?? "",
                    key.GetValue("InstallLocation") as string ?? "", (key.GetValue("EstimatedSize") as int? ?? 0) * 1024L, command));
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                // 读不到的键跳过，其余照常列出。
            }
        }
        return apps;
    }
}
