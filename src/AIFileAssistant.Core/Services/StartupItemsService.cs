/*
 * Lists and switches Windows startup entries from Run registry values, startup folders and
 * logon-triggered scheduled tasks. On other systems it returns nothing. Disabling a Run value
 * saves its raw command to run-values.json and deletes the value; disabling a folder entry moves
 * the file into a backup folder for its type. Listing reads both the live locations and these
 * backups, so disabled entries still appear, with IsEnabled false, and can be restored. Scheduled
 * tasks are not backed up; they are switched in place through schtasks.
 */
using System.Runtime.Versioning;
using System.Security;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using AIFileAssistant.Core.Models;
using Microsoft.Win32;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 开机启动项：HKCU/HKLM（64 位与 32 位视图）的 Run 键、用户与全局启动文件夹、登录时触发的计划任务（仅 Windows）。
/// 禁用注册表项时原命令备份到本工具数据目录再删除，启动文件夹项移入备份目录；启用时从备份恢复。
/// 在任务管理器或“设置”里关掉的项留在原处、只在 StartupApproved 下记一个首字节为奇数的值，启用时删掉该值。
/// 计划任务用 schtasks 启用或禁用。
/// </summary>
public sealed class StartupItemsService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    /// <summary>
    /// Holds run-values.json plus one subfolder per folder type, named after the enum value, for
    /// moved startup files.
    /// </summary>
    private readonly string _backupDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolverse", "StartupBackup");

    private string RunBackupFile => Path.Combine(_backupDirectory, "run-values.json");

    public async Task<IReadOnlyList<StartupItem>> GetStartupItemsAsync()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<StartupItem>();

        // Registry and folder reads run on the thread pool. The schtasks query is awaited
        // afterwards and its results are appended.
        var items = await Task.Run(ReadRegistryAndFolders);
        items.AddRange(await ReadLogonTasksAsync());
        return items;
    }

    public async Task<bool> ToggleStartupItemAsync(StartupItem item, bool enable)
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (item.Type == StartupItemType.TaskScheduler)
        {
            // The task name is quoted so a path with spaces is passed as one argument. Success is
            // judged only by the exit code.
            var (exitCode, _) = await SystemCommand.RunAsync("schtasks", $"/change /tn \"{item.Name}\" {(enable ? "/enable" : "/disable")}");
            return exitCode == 0;
        }

        // The platform check is repeated inside the lambda so the Windows-only call passes the
        // platform analysis there too.
        return await Task.Run(() => OperatingSystem.IsWindows() && ToggleRunOrFolder(item, enable));
    }

    [SupportedOSPlatform("windows")]
    private List<StartupItem> ReadRegistryAndFolders()
    {
        var list = new List<StartupItem>();
        foreach (var type in new[] { StartupItemType.RunUser, StartupItemType.RunGlobal })
        {
            // For global items on 64-bit Windows this reads both the 64-bit and 32-bit registry
            // views.
            list.AddRange(RunHives(type).SelectMany(hive => ReadRun(hive, type)));
        }
        // Backed-up Run values are listed as disabled items alongside the live ones.
        list.AddRange(LoadRunBackups());
        foreach (var type in new[] { StartupItemType.StartupFolderUser, StartupItemType.StartupFolderGlobal })
        {
            list.AddRange(ListFolder(StartupFolder(type), type, true));
            // Files in the backup folder are listed as disabled regardless of their
            // StartupApproved state.
            list.AddRange(ListFolder(FolderBackup(type), type, false));
        }
        return list;
    }

    [SupportedOSPlatform("windows")]
    private bool ToggleRunOrFolder(StartupItem item, bool enable)
    {
        try
        {
            // The StartupApproved mark is cleared first, so an entry switched off elsewhere counts
            // as enabled again even when it never moved.
            if (enable) ClearSwitchedOff(item);
            if (item.Type is StartupItemType.RunUser or StartupItemType.RunGlobal) return ToggleRun(item, enable);

            var file = Path.GetFileName(item.TargetPath);
            var from = enable ? FolderBackup(item.Type) : StartupFolder(item.Type);
            var to = enable ? StartupFolder(item.Type) : FolderBackup(item.Type);
            var source = Path.Combine(from, file);
            // A missing source is success only when enabling and the file is already in the
            // startup folder. Disabling an entry whose file is already gone returns false.
            if (!File.Exists(source)) return enable && File.Exists(Path.Combine(to, file));
            Directory.CreateDirectory(to);
            // Move does not overwrite, so an existing file with the same name throws an
            // IOException, which the catch turns into false.
            File.Move(source, Path.Combine(to, file));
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
        using var key = OpenRunKey(item);
        var backups = LoadRunBackups().ToList();
        if (enable)
        {
            var backup = backups.FirstOrDefault(b => b.Name == item.Name && b.Type == item.Type);
            // With no backup, the item was switched on only by clearing StartupApproved, so
            // success means the value still exists in the Run key.
            if (backup is null) return key.GetValue(item.Name) is not null;
            // A command containing % is written as an expandable string, so its environment
            // variables expand again when read, matching the raw form saved on disable.
            key.SetValue(item.Name, backup.Command, backup.Command.Contains('%') ? RegistryValueKind.ExpandString : RegistryValueKind.String);
            backups.Remove(backup);
        }
        else
        {
            // The raw, unexpanded string is saved so a later restore writes back exactly what was
            // stored.
            if (key.GetValue(item.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string command) return false;
            // Any earlier backup with the same name and type is replaced rather than duplicated.
            backups.RemoveAll(b => b.Name == item.Name && b.Type == item.Type);
            backups.Add(item with { Command = command, IsEnabled = false });
        }

        Directory.CreateDirectory(_backupDirectory);
        // The backup file is written before the value is deleted, so if that write throws, the Run
        // value is left in place.
        File.WriteAllText(RunBackupFile, JsonSerializer.Serialize(backups));
        if (!enable) key.DeleteValue(item.Name, false);
        return true;
    }

    /// <summary>Run 值所在的键（HKLM 先看 32 位视图）；哪里都没有时为 64 位视图的键，恢复的值写到那里。</summary>
    [SupportedOSPlatform("windows")]
    private static RegistryKey OpenRunKey(StartupItem item)
    {
        var hives = RunHives(item.Type);
        // Only the 32-bit HKLM view is probed here. For RunUser, and on 32-bit systems, the array
        // has one entry and this loop does nothing.
        foreach (var hive in hives.Skip(1))
        {
            var key = hive.OpenSubKey(RunKey, true);
            if (key?.GetValue(item.Name) is not null) return key;
            key?.Dispose();
        }
        // CreateSubKey opens the key if it exists and creates it otherwise, giving a writable key
        // for the restore.
        return hives[0].CreateSubKey(RunKey, true);
    }

    [SupportedOSPlatform("windows")]
    private static RegistryKey[] RunHives(StartupItemType type) =>
        type == StartupItemType.RunUser ? [Registry.CurrentUser]
        : Environment.Is64BitOperatingSystem ? [RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)]
        : [Registry.LocalMachine];

    [SupportedOSPlatform("windows")]
    private static RegistryKey ApprovedHive(StartupItemType type) =>
        type is StartupItemType.RunUser or StartupItemType.StartupFolderUser ? Registry.CurrentUser : Registry.LocalMachine;

    [SupportedOSPlatform("windows")]
    private static bool SwitchedOff(StartupItemType type, string subKey, string name)
    {
        using var key = ApprovedHive(type).OpenSubKey(ApprovedKey + subKey);
        // The entry counts as switched off only when the value is a non-empty byte array whose
        // first byte is odd.
        return key?.GetValue(name) is byte[] { Length: > 0 } state && (state[0] & 1) == 1;
    }

    [SupportedOSPlatform("windows")]
    private static void ClearSwitchedOff(StartupItem item)
    {
        var isRun = item.Type is StartupItemType.RunUser or StartupItemType.RunGlobal;
        // A Run entry may be marked under either Run or Run32, so both are cleared. A folder entry
        // is keyed by its file name under StartupFolder.
        foreach (var subKey in isRun ? new[] { "Run", "Run32" } : ["StartupFolder"])
        {
            using var key = ApprovedHive(item.Type).OpenSubKey(ApprovedKey + subKey, true);
            key?.DeleteValue(isRun ? item.Name : Path.GetFileName(item.TargetPath), false);
        }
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
            // Values from the 32-bit view are checked against the Run32 approval key, and all
            // others against Run.
            var approved = hive.View == RegistryView.Registry32 ? "Run32" : "Run";
            return key.GetValueNames()
                .Select(name => (Name: name, Command: key.GetValue(name) as string))
                .Where(v => !string.IsNullOrWhiteSpace(v.Name) && !string.IsNullOrWhiteSpace(v.Command))
                .Select(v => new StartupItem(v.Name, v.Command!, SystemCommand.Split(v.Command!).File, type, !SwitchedOff(type, approved, v.Name)))
                .ToList();
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return Array.Empty<StartupItem>();
        }
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<StartupItem> ListFolder(string folder, StartupItemType type, bool enabled)
    {
        if (!Directory.Exists(folder)) return Array.Empty<StartupItem>();
        return Directory.EnumerateFiles(folder)
            .Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            .Select(f => new StartupItem(Path.GetFileNameWithoutExtension(f), "", f, type, enabled && !SwitchedOff(type, "StartupFolder", Path.GetFileName(f))))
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
            // The task path is taken from the XML comment directly before each Task element. Tasks
            // without one are skipped, as are those under \Microsoft\.
            var name = (task.PreviousNode as XComment)?.Value.Trim() ?? "";
            if (name.Length == 0 || name.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
            // Only tasks with a logon trigger count as startup items.
            if (!task.Descendants(ns + "LogonTrigger").Any()) continue;

            var exec = task.Descendants(ns + "Exec").FirstOrDefault();
            var program = exec?.Element(ns + "Command")?.Value.Trim() ?? "";
            var arguments = exec?.Element(ns + "Arguments")?.Value.Trim() ?? "";
            // A task counts as enabled unless Settings/Enabled is exactly "false", so a missing
            // element means enabled.
            var enabled = task.Element(ns + "Settings")?.Element(ns + "Enabled")?.Value.Trim() != "false";
            // Only the first Exec action is used. TargetPath is the program with its surrounding
            // quotes removed.
            items.Add(new StartupItem(name, $"{program} {arguments}".Trim(), program.Trim('"'), StartupItemType.TaskScheduler, enabled));
        }
        return items;
    }
}
