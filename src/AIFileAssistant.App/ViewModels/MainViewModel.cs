/*
 * Drives the main window by holding which page or tool is shown, the tool list filtered by search
 * text or category, the recent processing records, and the membership and quota text for binding.
 * Navigation and tool selection go through CurrentDestination and ActiveTool, whose setters raise
 * change notices for every derived page flag and the title. Commands built in the constructor
 * change that state, and HandleDroppedFiles picks a tool by reusing OpenToolCommand. Quota and
 * member state live in the shared QuotaAndMembershipService instance, so QuotaSummary is read
 * again only when RefreshQuota raises its notice.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.ViewModels;

public class MainViewModel : ViewModelBase
{
    private NavigationDestination _currentDestination = NavigationDestination.Dashboard;
    private ToolDefinition? _activeTool;
    private string _searchText = "";
    private string _statusMessage = "就绪";
    private bool _isVip;

    public ObservableCollection<ToolDefinition> FilteredTools { get; } = new();
    public ObservableCollection<ProcessedItemRecord> RecentItems { get; } = new();

    private readonly ProcessingHistoryStore _historyStore = new();

    public NavigationDestination CurrentDestination
    {
        get => _currentDestination;
        set
        {
            // The page flags and the title are computed, so their notices must be raised here by
            // hand. FilterTools reruns because the category list depends on the destination.
            // Setting the same destination again skips all of this.
            if (SetProperty(ref _currentDestination, value))
            {
                OnPropertyChanged(nameof(IsDashboardActive));
                OnPropertyChanged(nameof(IsSystemMonitorActive));
                OnPropertyChanged(nameof(IsAllToolsActive));
                OnPropertyChanged(nameof(IsToolListActive));
                OnPropertyChanged(nameof(IsRecentActive));
                OnPropertyChanged(nameof(IsSettingsActive));
                OnPropertyChanged(nameof(IsChangelogActive));
                OnPropertyChanged(nameof(PageTitle));
                FilterTools();
            }
        }
    }

    public ToolDefinition? ActiveTool
    {
        get => _activeTool;
        set
        {
            // An open tool hides every page, so all page flags flip with it. The tool list is not
            // filtered again here, since it depends only on the destination and the search text.
            if (SetProperty(ref _activeTool, value))
            {
                OnPropertyChanged(nameof(HasActiveTool));
                OnPropertyChanged(nameof(IsDashboardActive));
                OnPropertyChanged(nameof(IsSystemMonitorActive));
                OnPropertyChanged(nameof(IsAllToolsActive));
                OnPropertyChanged(nameof(IsToolListActive));
                OnPropertyChanged(nameof(IsRecentActive));
                OnPropertyChanged(nameof(IsSettingsActive));
                OnPropertyChanged(nameof(IsChangelogActive));
                OnPropertyChanged(nameof(PageTitle));
            }
        }
    }

    public bool HasActiveTool => _activeTool != null;

    public string SearchText
    {
        get => _searchText;
        // Each change of the text rebuilds FilteredTools.
        set { if (SetProperty(ref _searchText, value)) FilterTools(); }
    }

    /// <summary>会员状态开关（当前为内部测试开关），变更时同步到 QuotaAndMembershipService。</summary>
    public bool IsVip
    {
        get => _isVip;
        set
        {
            if (SetProperty(ref _isVip, value))
            {
                // Writes through to the shared service so other code reading it sees the new
                // state. The constructor sets the field directly, so the value it just read is not
                // written back.
                QuotaAndMembershipService.Instance.IsVip = value;
                OnPropertyChanged(nameof(VipBadgeText));
            }
        }
    }

    public string VipBadgeText => _isVip ? "PRO 会员" : "免费版";

    /// <summary>配额摘要，对应 QuotaAndMembershipService 的当前快照。</summary>
    public string QuotaSummary
    {
        get
        {
            // Computed on every read and never cached, so bindings update only after RefreshQuota
            // raises the notice.
            var snap = QuotaAndMembershipService.Instance.Snapshot();
            if (snap.IsMember)
            {
                return "会员 · 处理不限次";
            }
            return $"今日剩余 {snap.RemainingUses} / 5 次";
        }
    }

    public void RefreshQuota() => OnPropertyChanged(nameof(QuotaSummary));

    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    public bool IsDashboardActive => CurrentDestination == NavigationDestination.Dashboard && !HasActiveTool;
    public bool IsSystemMonitorActive => CurrentDestination == NavigationDestination.SystemMonitor && !HasActiveTool;
    public bool IsAllToolsActive => CurrentDestination == NavigationDestination.AllTools && !HasActiveTool;
    /// <summary>
    /// Unlike the other flags, this one covers several destinations, so at AllTools both it and
    /// IsAllToolsActive are true.
    /// </summary>
    public bool IsToolListActive => !HasActiveTool && CurrentDestination is NavigationDestination.CategoryDocuments or NavigationDestination.CategoryEnhancement or NavigationDestination.CategoryOrganization or NavigationDestination.CategoryConversion or NavigationDestination.AllTools;
    public bool IsRecentActive => CurrentDestination == NavigationDestination.Recent && !HasActiveTool;
    public bool IsSettingsActive => CurrentDestination == NavigationDestination.Settings && !HasActiveTool;
    public bool IsChangelogActive => CurrentDestination == NavigationDestination.Changelog && !HasActiveTool;

    /// <summary>
    /// An open tool's title overrides the destination name, and any destination not listed falls
    /// back to the product name.
    /// </summary>
    public string PageTitle => ActiveTool != null ? ActiveTool.Title : CurrentDestination switch
    {
        NavigationDestination.Dashboard => "控制台概览",
        NavigationDestination.SystemMonitor => "Windows 系统全景监控",
        NavigationDestination.AllTools => "全部工具总览",
        NavigationDestination.CategoryDocuments => "文档处理",
        NavigationDestination.CategoryEnhancement => "图片与影音",
        NavigationDestination.CategoryOrganization => "存储与系统",
        NavigationDestination.CategoryConversion => "系统转换与实用",
        NavigationDestination.Recent => "最近处理记录",
        NavigationDestination.Settings => "设置与偏好",
        NavigationDestination.Changelog => "更新日志",
        _ => "Toolverse"
    };

    public ICommand NavigateCommand { get; }
    public ICommand OpenToolCommand { get; }
    public ICommand CloseActiveToolCommand { get; }
    public ICommand ToggleVipCommand { get; }
    public ICommand OpenUrlCommand { get; }
    public ICommand ClearRecentCommand { get; }

    public MainViewModel()
    {
        NavigateCommand = new RelayCommand(param =>
        {
            // Accepts the enum value or its name as a string, such as a CommandParameter of
            // "Settings". Clearing ActiveTool first makes the chosen page visible even when the
            // destination is unchanged. A parameter of any other kind leaves the view as it was,
            // but the quota is still refreshed.
            if (param is NavigationDestination dest)
            {
                ActiveTool = null;
                CurrentDestination = dest;
            }
            else if (param is string s && Enum.TryParse<NavigationDestination>(s, out var parsedDest))
            {
                ActiveTool = null;
                CurrentDestination = parsedDest;
            }
            RefreshQuota();
        });

        OpenToolCommand = new RelayCommand(param =>
        {
            if (param is ToolDefinition tool)
            {
                ActiveTool = tool;
            }
            else if (param is string toolId)
            {
                // An unknown id leaves the current tool open rather than closing it.
                var match = ToolDefinition.FindById(toolId);
                if (match != null) ActiveTool = match;
            }
        });

        CloseActiveToolCommand = new RelayCommand(() =>
        {
            ActiveTool = null;
            RefreshQuota();
        });
        ToggleVipCommand = new RelayCommand(() =>
        {
            IsVip = !IsVip;
            StatusMessage = IsVip ? "已切到会员视角（内部测试开关，正式版将替换为购买流程）" : "已切回免费额度模式";
            RefreshQuota();
        });

        ClearRecentCommand = new RelayCommand(() =>
        {
            _historyStore.Clear();
            RefreshRecent();
            StatusMessage = "最近处理记录已清空";
        });

        OpenUrlCommand = new RelayCommand(param =>
        {
            // Only absolute https links are opened; anything else, including an http link or a
            // relative path, reports an invalid link. Opening goes through the shell so the
            // default browser handles it, and any failure becomes a status message instead of an
            // exception.
            if (param is string url && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
                }
                catch
                {
                    StatusMessage = "无法打开浏览器，请稍后重试";
                }
            }
            else
            {
                StatusMessage = "链接无效";
            }
        });

        FilterTools();
        RefreshRecent();

        // Reads the service's state into the field without going through the setter, so nothing is
        // written back, then raises the notices the setter would have raised.
        _isVip = QuotaAndMembershipService.Instance.IsVip;
        OnPropertyChanged(nameof(IsVip));
        OnPropertyChanged(nameof(VipBadgeText));
        RefreshQuota();
    }

    public void RefreshRecent()
    {
        RecentItems.Clear();
        // Rebuilds the list from the store on every call and shows at most the first 100 records
        // that Load returns, in the store's order.
        foreach (var record in _historyStore.Load().Take(100))
        {
            RecentItems.Add(record);
        }
        // Both values derive from RecentItems.Count, and the collection's own change events do not
        // cover them, so their notices are raised after the rebuild.
        OnPropertyChanged(nameof(HasRecentItems));
        OnPropertyChanged(nameof(RecentSummary));
    }

    public bool HasRecentItems => RecentItems.Count > 0;

    public string RecentSummary => RecentItems.Count == 0
        ? "还没有处理记录。完成任意一次处理后会自动记录在这里（只记录文件名与结果，不保存文件内容）。"
        : $"共 {RecentItems.Count} 条记录，保留最近 200 条。";

    private void FilterTools()
    {
        FilteredTools.Clear();
        var tools = ToolDefinition.AllTools;
        
        // If searching, search across all tools regardless of category
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var q = _searchText.Trim();
            foreach (var t in tools.Where(t => 
                t.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                t.Subtitle.Contains(q, StringComparison.OrdinalIgnoreCase)))
            {
                FilteredTools.Add(t);
            }
            return;
        }

        switch (CurrentDestination)
        {
            case NavigationDestination.CategoryDocuments:
                foreach (var t in tools.Where(t => t.Category == ToolCategory.Documents))
                    FilteredTools.Add(t);
                break;
            case NavigationDestination.CategoryEnhancement:
                foreach (var t in tools.Where(t => t.Category == ToolCategory.Enhancement))
                    FilteredTools.Add(t);
                break;
            case NavigationDestination.CategoryOrganization:
                foreach (var t in tools.Where(t => t.Category == ToolCategory.Organization))
                    FilteredTools.Add(t);
                break;
            case NavigationDestination.CategoryConversion:
                foreach (var t in tools.Where(t => t.Category == ToolCategory.Conversion))
                    FilteredTools.Add(t);
                break;
            // Dashboard, AllTools and every page that is not a category show the full list.
            default:
                foreach (var t in tools)
                    FilteredTools.Add(t);
                break;
        }
    }

    public void HandleDroppedFiles(string[] files)
    {
        // Routing is checked in this order: a single folder, then all images, then all videos.
        // Anything else, including a mix such as two .jpg files and one .mp4, goes to batch
        // rename.
        if (files == null || files.Length == 0) return;
        
        // Only a single dropped folder counts here; two folders fall through to the extension
        // checks.
        if (files.Length == 1 && Directory.Exists(files[0]))
        {
            OpenToolCommand.Execute("large-file-discovery");
            StatusMessage = $"已加载目录: {Path.GetFileName(files[0])}";
            return;
        }

        if (files.All(f => IsImageFile(f)))
        {
            OpenToolCommand.Execute("image-compress");
            StatusMessage = $"已加载 {files.Length} 张图片";
            return;
        }

        if (files.All(f => IsVideoFile(f)))
        {
            OpenToolCommand.Execute("video-slimming");
            StatusMessage = $"已识别 {files.Length} 个视频，拖入队列区即可批量压制";
            return;
        }

        OpenToolCommand.Execute("batch-rename");
        StatusMessage = $"已导入 {files.Length} 个文件到批量重命名工作台";
    }

    private static bool IsImageFile(string path)
    {
        // Lower-casing makes "PHOTO.JPG" match. A path with no extension gives an empty string,
        // which matches neither list.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".jpg" or ".png" or ".bmp" or ".gif" or ".ico" or ".jpeg" or ".webp";
    }

    private static bool IsVideoFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".mp4" or ".mpg" or ".mov" or ".mkv" or ".avi" or ".wmv" or ".flv" or ".m4v" 
            or ".3gp" or ".webm" or ".mpeg" or ".ts";
    }
}
