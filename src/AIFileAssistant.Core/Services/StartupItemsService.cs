using System.Runtime.Versioning;
using System.Security;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using AIFileAssistant.Core.Models;
using Microsoft.Win32;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 开机启动项：HKCU/HKLM 的 Run 键、用户与全局启动文件夹、登录时触发的计划任务（仅 Windows）。
/// 禁用注册表项时原命令备份到本工具数据目录再删除，启动文件夹项移入备份目录；启用时从备份恢复。
/// 计划任务用 schtasks 启用或禁用。
/// </summary>
public sealed class StartupItemsService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _backupDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolverse", "StartupBackup");

    private string RunBackupFile => Path.Combine(_backupDirectory, "run-values.json");

    public async Task<IReadOnlyList<StartupItem>> GetStartupItemsAsync()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<StartupItem>();

        var items = await Task.Run(ReadRegistryAndFolders);
        items.AddRange(await ReadLogonTasksAsync());
        return items;
    }

    public async Task<bool> ToggleStartupItemAsync(StartupItem item, bool enable)
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (item.Type == StartupItemType.TaskScheduler)
        {
            var (exitCode, _) = await SystemCommand.RunAsync("schtasks", $"/change /tn \"{item.Name}\" {(enable ? "/enable" : "/disable")}");
            return exitCode == 0;
        }

        return await Task.Run(() => OperatingSystem.IsWindows() && ToggleRunOrFolder(item, enable));
    }

    [SupportedOSPlatform("windows")]
    private List<StartupItem> ReadRegistryAndFolders()
    {
        var list = new List<StartupItem>();
        list.AddRange(ReadRun(Registry.CurrentUser, StartupItemType.RunUser));
        list.AddRange(ReadRun(Registry.LocalMachine, StartupItemType.RunGlobal));
        list.AddRange(LoadRunBackups());
        foreach (var type in new[] { StartupItemType.StartupFolderUser, StartupItemType.StartupFolderGlobal })
        {
            list.AddRange(ListFolder(StartupFolder(type), type, true));
            list.AddRange(ListFolder(FolderBackup(type), type, false));
        }
        return list;
    }

    [SupportedOSPlatform("windows")]
    private bool ToggleRunOrFolder(StartupItem item, bool enable)
    {
        try
        {
            if (item.Type is StartupItemType.RunUser or StartupItemType.RunGlobal) return ToggleRun(item, enable);

            var from = enable ? FolderBackup(item.Type) : StartupFolder(item.Type);
            var to = enable ? StartupFolder(item.Type) : FolderBackup(item.Type);
            var source = Path.Combine(from, Path.GetFileName(item.TargetPath));
            if (!File.Exists(source)) return false;
            Directory.CreateDirectory(to);
            File.Move(source, Path.Combine(to, Path.GetFileName(source)));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private bool ToggleRun(StartupItem item, bool enable)
    {
        var hive = item.Type == StartupItemType.RunUser ? Registry.CurrentUser : Registry.LocalMachine;
        using var key = hive.CreateSubKey(RunKey, true);
        var backups = LoadRunBackups().ToList();
        if (enable)
        {
            var backup = backups.FirstOrDefault(b => b.Name == item.Name && b.Type == item.Type);
            if (backup is null) return false;
            key.SetValue(item.Name, backup.Command, backup.Command.Contains('%') ? RegistryValueKind.ExpandString : RegistryValueKind.String);
            backups.Remove(backup);
        }
        else
        {
            if (key.GetValue(item.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string command) return false;
            backups.RemoveAll(b => b.Name == item.Name && b.Type == item.Type);
            backups.Add(item with { Command = command, IsEnabled = false });
        }

        Directory.CreateDirectory(_backupDirectory);
        File.WriteAllText(RunBackupFile, JsonSerializer.Serialize(backups));
        if (!enable) key.DeleteValue(item.Name, false);
        return true;
    }

    private IEnumerable<StartupItem> LoadRunBackups()
    {
        try
        {
            return JsonSerializer.Deserialize<List<StartupItem>>(File.ReadAllText(RunBackupFile)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Array.Empty<StartupItem>();
        }
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<StartupItem> ReadRun(RegistryKey hive, StartupItemType type)
    {
        try
        {
            using var key = hive.OpenSubKey(RunKey);
            if (key is null) return Array.Empty<StartupItem>();
            return key.GetValueNames()
                .Select(name => (Name: name, Command: key.GetValue(name) as string))
                .Where(v => !string.IsNullOrWhiteSpace(v.Name) && !string.IsNullOrWhiteSpace(v.Command))
                .Select(v => new StartupItem(v.Name, v.Command!, SystemCommand.Split(v.Command!).File, type, true))
                .ToList();
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return Array.Empty<StartupItem>();
        }
    }

    private static IEnumerable<StartupItem> ListFolder(string folder, StartupItemType type, bool enabled)
    {
        if (!Directory.Exists(folder)) return Array.Empty<StartupItem>();
        return Directory.EnumerateFiles(folder)
            .Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            .Select(f => new StartupItem(Path.GetFileNameWithoutExtension(f), "", f, type, enabled))
            .ToList();
    }

    private static string StartupFolder(StartupItemType type) => Environment.GetFolderPath(
        type == StartupItemType.StartupFolderUser ? Environment.SpecialFolder.Startup : Environment.SpecialFolder.CommonStartup);

    private string FolderBackup(StartupItemType type) => Path.Combine(_backupDirectory, type.ToString());

    /// <summary>登录时触发、且不在 \Microsoft\ 下的计划任务，读自 schtasks /query /xml ONE。</summary>
    private static async Task<IEnumerable<StartupItem>> ReadLogonTasksAsync()
    {
        var (exitCode, output) = await SystemCommand.RunAsync("schtasks", "/query /xml ONE");
        if (exitCode != 0) return Array.Empty<StartupItem>();
        try
        {
            return ParseLogonTasks(XDocument.Parse(output));
        }
        catch (XmlException)
        {
            return Array.Empty<StartupItem>();
        }
    }

    private static List<StartupItem> ParseLogonTasks(XDocument document)
    {
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var items = new List<StartupItem>();
        foreach (var task in document.Descendants(ns + "Task"))
        {
            var name = (task.PreviousNode as XComment)?.Value.Trim() ?? "";
            if (name.Length == 0 || name.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
            if (!task.Descendants(ns + "LogonTrigger").Any()) continue;

            var exec = task.Descendants(ns + "Exec").FirstOrDefault();
            var program = exec?.Element(ns + "Command")?.Value.Trim() ?? "";
            var arguments = exec?.Element(ns + "Arguments")?.Value.Trim() ?? "";
            var enabled = task.Element(ns + "Settings")?.Element(ns + "Enabled")?.Value.Trim() != "false";
            items.Add(new StartupItem(name, $"{program} {arguments}".Trim(), program.Trim('"'), StartupItemType.TaskScheduler, enabled));
        }
        return items;
    }
}
