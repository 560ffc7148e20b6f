/*
 * Tracks a daily free-use quota for tools that count against it, saving only the day and the
 * completed count to JSON. A caller takes a reservation from TryBegin, then calls Complete on
 * success or Release on failure or cancel. Pending reservations lower the remaining count until
 * then, so jobs running at the same time cannot go over the limit. Tools that don't count, and
 * member sessions, get an untracked reservation, so Complete and Release do nothing for them.
 * Every count check first calls RollOver, which zeroes completed uses when the local date changes.
 */
using System.Text.Json;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>额度判定：Allowed 可以开始；Hidden 今日免费次数已用完，功能收起并弹出升级提示。</summary>
public enum QuotaDecision
{
    Allowed,
    Hidden
}

/// <summary>一次预扣。完成后 <see cref="QuotaAndMembershipService.Complete"/>，失败或取消则 Release 退回。</summary>
public sealed class QuotaReservation
{
    internal QuotaReservation(string toolId, bool countsQuota)
    {
        ToolId = toolId;
        CountsQuota = countsQuota;
    }

    public string ToolId { get; }

    /// <summary>系统工具与会员的预约不占额度。</summary>
    public bool CountsQuota { get; }
}

public sealed record QuotaSnapshot(bool IsMember, int CompletedUses, int RemainingUses, DateTime ResetAt);

/// <summary>
/// 每日免费额度与会员身份。非会员每天可完成 5 次处理，次数记在本机应用数据目录的小 JSON 文件里，
/// 重启不清零，到下一个本地零点恢复。预扣的次数在完成或退回之前一直占着额度。
/// </summary>
public sealed class QuotaAndMembershipService
{
    public const int DailyFreeUses = 5;

    public static QuotaAndMembershipService Instance { get; } = new();

    private readonly string _filePath;
    private readonly object _gate = new();
    /// <summary>
    /// Reservations are compared by reference. Only ones that TryBegin hands out with CountsQuota
    /// true are stored here.
    /// </summary>
    private readonly HashSet<QuotaReservation> _pending = new();
    /// <summary>
    /// Starts as the default date, so the RollOver at the end of Load sets it to today when the
    /// file is missing or unreadable.
    /// </summary>
    private DateOnly _day;
    private int _completedUses;

    public QuotaAndMembershipService(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolverse", "quota.json");
        Load();
    }

    /// <summary>会员身份。购买流程尚未接入：始终从 false 开始，不从任何文件或参数读取。</summary>
    public bool IsVip { get; set; }

    public (QuotaDecision Decision, QuotaReservation? Reservation) TryBegin(ToolDefinition tool)
    {
        if (!tool.CountsQuota || IsVip)
        {
            return (QuotaDecision.Allowed, new QuotaReservation(tool.Id, false));
        }

        lock (_gate)
        {
            RollOver();
            // Pending reservations count as used. With 3 completed and 2 pending, RemainingUses is
            // 5 - 3 - 2 = 0, so the next request is hidden.
            if (RemainingUses <= 0)
            {
                return (QuotaDecision.Hidden, null);
            }
            var reservation = new QuotaReservation(tool.Id, true);
            _pending.Add(reservation);
            return (QuotaDecision.Allowed, reservation);
        }
    }

    public void Complete(QuotaReservation? reservation)
    {
        if (reservation is null) return;
        lock (_gate)
        {
            // Removing first makes a second Complete, or a Complete after Release, a no-op instead
            // of counting twice.
            if (!_pending.Remove(reservation)) return;
            // Rolling over before incrementing charges a job that began before midnight and
            // finished after it to the new day.
            RollOver();
            _completedUses++;
            Save();
        }
    }

    public void Release(QuotaReservation? reservation)
    {
        if (reservation is null) return;
        lock (_gate)
        {
            // Only frees the pending slot. The completed count and the file are untouched.
            _pending.Remove(reservation);
        }
    }

    public bool CanAccessTool(ToolDefinition tool)
    {
        if (!tool.CountsQuota || IsVip) return true;
        lock (_gate)
        {
            RollOver();
            return RemainingUses > 0;
        }
    }

    public QuotaSnapshot Snapshot()
    {
        lock (_gate)
        {
            RollOver();
            // ResetAt is the next local midnight, which is when RollOver will clear the count.
            return new QuotaSnapshot(IsVip, _completedUses, RemainingUses, DateTime.Today.AddDays(1));
        }
    }

    /// <summary>
    /// Clamped at 0, so a stored count above the limit never produces a negative remainder.
    /// </summary>
    private int RemainingUses => Math.Max(0, DailyFreeUses - _completedUses - _pending.Count);

    private void RollOver()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        if (_day == today) return;
        _day = today;
        // Pending reservations survive the day change and keep holding slots in the new day.
        _completedUses = 0;
    }

    private void Load()
    {
        try
        {
            var state = JsonSerializer.Deserialize<QuotaState>(File.ReadAllText(_filePath));
            if (state != null)
            {
                _day = state.Day;
                _completedUses = state.CompletedUses;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // 没有记录或记录损坏：按今日未使用处理。
        }
        RollOver();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(new QuotaState(_day, _completedUses)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 写不进去时本次运行仍按内存计数。
        }
    }

    private sealed record QuotaState(DateOnly Day, int CompletedUses);
}
