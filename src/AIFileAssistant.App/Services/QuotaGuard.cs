/*
 * Wraps the shared quota service for UI callers: it looks up the tool definition by id, forwards
 * the reservation calls, and shows the upgrade window when access is refused.
 */
using System.Windows;
using AIFileAssistant.App.Views;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.Services;

/// <summary>
/// 会员限额的界面闸门。
/// 操作前 <see cref="TryBegin"/> 预扣额度，不可用时弹出升级弹窗；成功落盘后
/// <see cref="Complete"/>，失败或取消用 <see cref="Release"/> 退回（点击不算用）。
/// 系统工具不占额度。
/// </summary>
public static class QuotaGuard
{
    private static QuotaAndMembershipService Service => QuotaAndMembershipService.Instance;

    /// <summary>预扣额度。允许时返回非空预约；不可用时弹出升级弹窗并返回 null。</summary>
    public static QuotaReservation? TryBegin(string toolId, FrameworkElement? owner)
    {
        // Unknown ids throw here, whereas HasQuota treats an unknown id as accessible.
        var definition = ToolDefinition.FindById(toolId)
            ?? throw new ArgumentOutOfRangeException(nameof(toolId), toolId, "未注册的工具 ID");
        var (decision, reservation) = Service.TryBegin(definition);
        // Only the Hidden decision shows the gate; every other decision returns whatever
        // reservation the service gave.
        if (decision == QuotaDecision.Hidden)
        {
            ShowGate(owner);
            return null;
        }
        return reservation;
    }

    public static void Complete(QuotaReservation? reservation) => Service.Complete(reservation);

    public static void Release(QuotaReservation? reservation) => Service.Release(reservation);

    /// <summary>工具入口是否可用，不弹窗（供界面禁用按钮用）。</summary>
    public static bool HasQuota(string toolId)
    {
        var definition = ToolDefinition.FindById(toolId);
        return definition == null || Service.CanAccessTool(definition);
    }

    /// <summary>操作提示里显示的额度文案（如「今日剩余 3 / 5 次」）。</summary>
    public static string RemainingText(string toolId)
    {
        var definition = ToolDefinition.FindById(toolId);
        // An unknown id does not match this pattern and gets the member or remaining-count text.
        if (definition is { CountsQuota: false }) return "系统工具，不计次";
        var snapshot = Service.Snapshot();
        return snapshot.IsMember
            ? "会员不限次"
            : $"今日剩余 {snapshot.RemainingUses} / {5} 次";
    }

    private static void ShowGate(FrameworkElement? owner)
    {
        var gate = new QuotaGateWindow(Service.Snapshot());
        var window = owner != null ? Window.GetWindow(owner) : null;
        // The gate is made owned only by a loaded window other than itself; otherwise it opens as
        // an unowned modal dialog.
        if (window != null && !ReferenceEquals(window, gate) && window.IsLoaded)
        {
            gate.Owner = window;
            gate.ShowDialog();
        }
        else
        {
            gate.ShowDialog();
        }
    }
}
