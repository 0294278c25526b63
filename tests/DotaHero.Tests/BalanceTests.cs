/*
 * Tests DrowBalance's formulas at their clamps and break points, and DrowShotLedger, which pairs
 * shot requests with the casts they belong to. A request may arrive before its cast begins and
 * then waits as pending, within a cap and an expiry. xUnit builds ShotLedgerTests anew for each
 * test, so every test starts with an empty ledger and delivered list.
 */
using System.Collections.Generic;
using DotaHero.DrowRanger;
using Xunit;

namespace DotaHero.Tests;

public class BalanceTests
{
    [Fact]
    public void FalloffIsFullUpToItsStartAndFallsToItsFloor()
    {
        // Without the flag, damage is full to 40 m, 0.8 at 60 m and 0.6 far out. With it, damage
        // is full to 50 m, 0.875 at 75 m and 0.75 far out.
        Assert.Equal(1f, DrowBalance.Falloff(40, false));
        Assert.Equal(0.8f, DrowBalance.Falloff(60, false), 4);
        Assert.Equal(0.6f, DrowBalance.Falloff(500, false), 4);
        Assert.Equal(1f, DrowBalance.Falloff(50, true));
        Assert.Equal(0.875f, DrowBalance.Falloff(75, true), 4);
        Assert.Equal(0.75f, DrowBalance.Falloff(500, true), 4);
    }

    [Fact]
    public void StackFormulasClampToTenStacks()
    {
        // Stack counts are clamped to 0..10, so 25 frost stacks slow as much as 10.
        Assert.Equal(0, DrowBalance.Stacks(-3));
        Assert.Equal(10, DrowBalance.Stacks(14));
        Assert.Equal(0.85f, DrowBalance.FrostMultiplier(1), 4);
        Assert.Equal(DrowBalance.FrostMultiplier(10), DrowBalance.FrostMultiplier(25));
        // The radius is 2 for both zero and one stack, and reaches 12 at 30 stacks; explosion
        // damage is 1.5 at one stack and 6 at twelve.
        Assert.Equal(2f, DrowBalance.ExplosionRadius(0));
        Assert.Equal(2f, DrowBalance.ExplosionRadius(1));
        Assert.Equal(12f, DrowBalance.ExplosionRadius(30), 4);
        Assert.Equal(1.5f, DrowBalance.ExplosionDamage(1));
        Assert.Equal(6f, DrowBalance.ExplosionDamage(12));
    }

    [Fact]
    public void BlockChanceHasDiminishingReturnsAndButterflyAddsThirtyPercent()
    {
        Assert.Equal(0f, DrowBalance.BlockChance(0, false));
        // Two stacks without the flag give 0.3 / 1.3, about 0.2308. The flag alone gives 0.3, and
        // a negative count gives nothing.
        Assert.Equal(0.3f / 1.3f, DrowBalance.BlockChance(2, false), 4);
        Assert.Equal(0.3f, DrowBalance.BlockChance(0, true), 4);
        Assert.Equal(0f, DrowBalance.BlockChance(-4, false));
    }

    [Fact]
    public void VolleyAndPierceRules()
    {
        Assert.Equal(1.35f, DrowBalance.VolleyDuration(1), 4);
        Assert.Equal(0.675f, DrowBalance.VolleyDuration(3), 4);
        // By argument position: with the first false the chance is 0. First alone gives 0.3, first
        // and third give 0, first and second give 1, and all three give 0.5.
        Assert.Equal(0f, DrowBalance.PierceChance(false, true, false));
        Assert.Equal(0.3f, DrowBalance.PierceChance(true, false, false));
        Assert.Equal(0f, DrowBalance.PierceChance(true, false, true));
        Assert.Equal(1f, DrowBalance.PierceChance(true, true, false));
        Assert.Equal(0.5f, DrowBalance.PierceChance(true, true, true));
    }
}

public class ShotLedgerTests
{
    readonly DrowShotLedger<string> ledger = new();
    readonly List<string> delivered = new();

    /// <summary>
    /// Delivered payloads are appended to delivered, so each test reads both what was delivered and
    /// in what order.
    /// </summary>
    void Submit(uint id, int kind, int index, float now, string payload) => ledger.Submit(id, kind, index, now, payload, delivered.Add);

    [Fact]
    public void RequestBeforeItsCastWaitsAndIsDeliveredOnBegin()
    {
        // Cast 7 has not begun, so the request waits. Beginning cast 7 with a matching kind
        // delivers it and empties the pending list.
        Submit(7, 1, 0, 0, "early");
        Assert.Empty(delivered);
        Assert.Equal(1, ledger.PendingCount);
        ledger.Begin(7, 1, 3, 0.5f, 1, delivered.Add);
        Assert.Equal(new[] { "early" }, delivered);
        Assert.Equal(0, ledger.PendingCount);
    }

    [Fact]
    public void EachSlotIsDeliveredOnceAndWrongKindOrSlotIsDropped()
    {
        // Cast 3 of kind 1 has two slots. Only the first submit to slot 0 and the submit to slot 1
        // get through. A repeat, a wrong kind, index 2 (past a count of 2) and id 0 are all
        // dropped.
        ledger.Begin(3, 1, 2, 0, 1, delivered.Add);
        Submit(3, 1, 0, 0, "a");
        Submit(3, 1, 0, 0, "again");
        Submit(3, 2, 1, 0, "wrong kind");
        Submit(3, 1, 2, 0, "beyond count");
        Submit(3, 1, 1, 0, "b");
        Submit(0, 1, 0, 0, "id zero");
        Assert.Equal(new[] { "a", "b" }, delivered);
    }

    [Fact]
    public void CastsAndWaitingRequestsExpire()
    {
        // A request made at time 0 is too old by 3.5 s and is not delivered. Cast 4, begun at 10,
        // still accepts at 15 but not at 15.1. The one pending request left is that late one; the
        // expired request for cast 9 is gone.
        Submit(9, 1, 0, 0, "late");
        ledger.Begin(9, 1, 3, 3.5f, 1, delivered.Add);
        Assert.Empty(delivered);
        ledger.Begin(4, 1, 3, 10, 2, delivered.Add);
        Submit(4, 1, 0, 15, "at expiry");
        Submit(4, 1, 1, 15.1f, "after expiry");
        Assert.Equal(new[] { "at expiry" }, delivered);
        Assert.Equal(1, ledger.PendingCount);
    }

    [Fact]
    public void AtMostTwelveRequestsWait()
    {
        // Only twelve of the fourteen requests are kept. Since cast 13 then gets nothing, requests
        // beyond the cap are refused rather than pushing out older ones.
        for (uint id = 1; id <= 14; id++) Submit(id, 1, 0, 0, "r" + id);
        Assert.Equal(12, ledger.PendingCount);
        ledger.Begin(13, 1, 3, 0, 1, delivered.Add);
        Assert.Empty(delivered);
    }
}
