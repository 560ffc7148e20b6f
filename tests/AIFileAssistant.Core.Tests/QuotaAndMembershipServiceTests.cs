/*
 * Tests the daily free-use limit kept in a JSON file. TryBegin returns a decision and a
 * reservation. Complete makes the reservation count and Release returns it. Five completed uses in
 * a day hide a limited tool. System tools and members are neither blocked nor counted. The count
 * persists across instances and resets once the stored day has passed.
 */
using System.Text.Json;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class QuotaAndMembershipServiceTests : TempDirectoryTest
{
    private string QuotaFile => Path.Combine(Dir, "quota.json");
    /// <summary>
    /// batch-rename is used as a tool that is subject to the limit.
    /// </summary>
    private static ToolDefinition Rename => ToolDefinition.FindById("batch-rename")!;

    /// <summary>
    /// Asserts the use is allowed and completes it, so each call adds one completed use.
    /// </summary>
    private static void UseOnce(QuotaAndMembershipService service)
    {
        var (decision, reservation) = service.TryBegin(Rename);
        Assert.Equal(QuotaDecision.Allowed, decision);
        service.Complete(reservation);
    }

    [Fact]
    public void FiveCompletedUsesThenHidden()
    {
        var service = new QuotaAndMembershipService(QuotaFile);
        for (var i = 0; i < 5; i++) UseOnce(service);

        var (decision, reservation) = service.TryBegin(Rename);

        Assert.Equal(QuotaDecision.Hidden, decision);
        Assert.Null(reservation);
        Assert.False(service.CanAccessTool(Rename));
        var snapshot = service.Snapshot();
        Assert.Equal(5, snapshot.CompletedUses);
        Assert.Equal(0, snapshot.RemainingUses);
        // Reset falls at the next local midnight.
        Assert.Equal(DateTime.Today.AddDays(1), snapshot.ResetAt);
    }

    [Fact]
    public void PendingReservationHoldsAUseUntilReleased()
    {
        var service = new QuotaAndMembershipService(QuotaFile);
        var (_, reservation) = service.TryBegin(Rename);
        // A pending reservation already takes one of the five uses before it is completed.
        Assert.Equal(4, service.Snapshot().RemainingUses);

        // A released reservation no longer counts, so completing it afterwards adds nothing. Null
        // is accepted by both calls.
        service.Release(reservation);
        service.Complete(reservation);

        var snapshot = service.Snapshot();
        Assert.Equal(0, snapshot.CompletedUses);
        Assert.Equal(5, snapshot.RemainingUses);
        service.Complete(null);
        service.Release(null);
    }

    [Fact]
    public void SystemToolsAndMembersAreNeverBlockedNorCounted()
    {
        var service = new QuotaAndMembershipService(QuotaFile);
        for (var i = 0; i < 5; i++) UseOnce(service);
        // Even after the limit is used up, the system tool is allowed and still gets a non-null
        // reservation.
        var monitor = ToolDefinition.FindById("win-system-monitor")!;

        var (systemDecision, systemReservation) = service.TryBegin(monitor);
        Assert.Equal(QuotaDecision.Allowed, systemDecision);
        Assert.NotNull(systemReservation);
        service.Complete(systemReservation);
        Assert.True(service.CanAccessTool(monitor));

        // As a member, completing a use leaves the count at 5.
        service.IsVip = true;
        var (memberDecision, memberReservation) = service.TryBegin(Rename);
        Assert.Equal(QuotaDecision.Allowed, memberDecision);
        service.Complete(memberReservation);
        Assert.True(service.Snapshot().IsMember);
        Assert.Equal(5, service.Snapshot().CompletedUses);
    }

    [Fact]
    public void CountSurvivesRestartAndResetsOnANewDay()
    {
        UseOnce(new QuotaAndMembershipService(QuotaFile));
        UseOnce(new QuotaAndMembershipService(QuotaFile));
        Assert.Equal(2, new QuotaAndMembershipService(QuotaFile).Snapshot().CompletedUses);
        // A fresh instance starts as a non-member.
        Assert.False(new QuotaAndMembershipService(QuotaFile).IsVip);

        var yesterday = DateOnly.FromDateTime(DateTime.Today.AddDays(-1));
        // Writes a stored day of yesterday with 5 uses. Loading it must reset to 0 completed and 5
        // remaining.
        File.WriteAllText(QuotaFile, JsonSerializer.Serialize(new { Day = yesterday, CompletedUses = 5 }));

        var snapshot = new QuotaAndMembershipService(QuotaFile).Snapshot();
        Assert.Equal(0, snapshot.CompletedUses);
        Assert.Equal(5, snapshot.RemainingUses);
    }
}
