/*
 * Tests the gust and glacier utility skills and their network messages through the shared host,
 * driving skills in simulated time. Test boxes on the world layer act as walls, ledges and
 * ceilings. Every box is tracked and destroyed after each test, so no geometry carries over.
 * Counts of glacier and frost arrow objects are read straight from the scene. The geometry helpers
 * are also called directly with hand-built colliders.
 */
using System;
using System.Collections.Generic;
using DotaHero.DrowRanger;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace DotaHero.Tests;

/// <summary>Gust (J8), Glacier (J9) and the network messages (J14), through the host.</summary>
[Collection("game")]
public sealed class UtilityNetworkTests : IDisposable
{
    /// <summary>
    /// Boxes made by Box, destroyed immediately in Dispose so their colliders cannot affect the
    /// next test.
    /// </summary>
    readonly List<GameObject> placed = new List<GameObject>();

    public UtilityNetworkTests() => Host.Reset();

    public void Dispose() { foreach (var go in placed) UnityEngine.Object.DestroyImmediate(go); }

    BoxCollider Box(Vector3 at, Vector3 size)
    {
        // The world layer makes the box visible to queries that use LayerIndex.world.mask.
        var go = new GameObject("TestBox") { layer = LayerIndex.world.intVal };
        go.transform.position = at;
        placed.Add(go);
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    static int Glaciers => UnityEngine.Object.FindObjectsOfType<DrowGlacier>().Length;
    static int Arrows => UnityEngine.Object.FindObjectsOfType<DrowFrostArrowProjectile>().Length;

    [Fact]
    public void GustLeapsBackHastesAndPushesStunsAndMarksEachVisibleEnemyOnce()
    {
        var player = Host.Spawn();
        float speed = player.moveSpeed;
        var ahead = Host.Enemy(5f);
        var hidden = Host.Enemy(8f);
        // The box below stands between the player's side and this enemy along z, at 4.8 against
        // the enemy's 6.
        hidden.transform.position = new Vector3(2.5f, hidden.transform.position.y, 6f);
        Box(new Vector3(2f, 1f, 4.8f), new Vector3(1.5f, 3f, 0.3f));
        Host.Hold("utility", 0f);
        // A quarter second in, the enemy ahead must already be stunned.
        Host.Wait(0.25f);
        Assert.IsType<StunState>(ahead.GetComponent<SetStateOnHurt>().targetStateMachine.state);
        Host.Wait(1.5f);
        Assert.True(player.footPosition.z < -5f, "leapt back to " + player.footPosition);
        Assert.True(ahead.footPosition.z > 8f, "pushed to " + ahead.footPosition);
        // The enemy ahead gets exactly 3 frost stacks, so the gust affects it only once. The
        // hidden enemy is not moved, stunned or marked.
        Assert.Equal(3, ahead.GetBuffCount(DrowRangerBuffs.FrostArrows));
        Assert.Equal(new Vector3(2.5f, 0f, 6f), hidden.footPosition);
        Assert.Equal(0, hidden.GetBuffCount(DrowRangerBuffs.FrostArrows));
        Assert.IsNotType<StunState>(hidden.GetComponent<SetStateOnHurt>().targetStateMachine.state);
        Assert.Equal(1, player.GetBuffCount(DrowRangerBuffs.Gust));
        // The Gust buff raises move speed to 1.5 times the base. About 4.25 s after the cast, both
        // the buff and the speed bonus are gone.
        Assert.Equal(speed * 1.5f, player.moveSpeed, 3);
        Host.Wait(2.5f);
        Assert.Equal(0, player.GetBuffCount(DrowRangerBuffs.Gust));
        Assert.Equal(speed, player.moveSpeed, 3);
    }

    [Fact]
    public void GlacierLiftsTheCasterPushesNearEnemiesLastsEightSecondsAndIsReplacedByANewCast()
    {
        Host.Choose("utility", "Glacier");
        var player = Host.Spawn();
        var near = Host.Enemy(4f);
        var far = Host.Enemy(10f);
        Host.Hold("utility", 0f);
        var first = UnityEngine.Object.FindObjectOfType<DrowGlacier>();
        Assert.NotNull(first);
        // The cast lifts the player at once to a foot height of 7.
        Assert.Equal(7f, player.footPosition.y, 1);
        Host.Wait(1f);
        Assert.True(near.footPosition.z > 8f, "pushed to " + near.footPosition);
        // The enemy 4 units away is pushed past 8, while the one at 10 stays put.
        Assert.Equal(10f, far.footPosition.z, 3);
        player.skillLocator.utility.AddOneStock();
        // A second cast with a new stock replaces the first glacier, so there is still only one.
        Host.Hold("utility", 0f);
        Assert.Equal(1, Glaciers);
        var second = UnityEngine.Object.FindObjectOfType<DrowGlacier>();
        Assert.NotSame(first, second);
        // The replacement still exists 7.8 s after its cast and is gone 0.5 s later, so it lasts
        // about eight seconds from its own cast.
        Host.Wait(7.8f);
        Assert.Equal(1, Glaciers);
        Host.Wait(0.5f);
        Assert.Equal(0, Glaciers);
    }

    [Fact]
    public void GlacierWithoutRoomIsRefunded()
    {
        Host.Choose("utility", "Glacier");
        var player = Host.Spawn();
        // The box's underside sits at 8, over the player, which leaves the glacier no room.
        Box(new Vector3(0f, 8.5f, 0f), new Vector3(4f, 1f, 4f));
        Host.Hold("utility", 0f);
        Host.Wait(0.1f);
        Assert.Equal(0, Glaciers);
        // The refused cast leaves no glacier, gives back the stock and leaves the player on the
        // ground.
        Assert.Equal(1, player.skillLocator.utility.stock);
        Assert.Equal(0f, player.footPosition.y, 2);
    }

    [Fact]
    public void ShotMessageRoundTripsAndFiresOnlyValidUnusedWaves()
    {
        var player = Host.Spawn();
        var loadout = DrowLoadout.Of(player);
        uint cast = loadout.NextCast();
        loadout.BeginShot(cast, DrowArrowKind.Multishot, 1f);
        DrowShotMessage Shot(Vector3 origin, Vector3 direction, int wave) => new DrowShotMessage(player, new Ray(origin, direction), DrowArrowKind.Multishot, wave, cast);
        var message = Shot(player.aimOrigin, Vector3.forward, 1);
        var writer = new NetworkWriter();
        message.Serialize(writer);
        var copy = new DrowShotMessage();
        // Serializing, reading back and serializing again must give the same bytes.
        copy.Deserialize(new NetworkReader(writer.ToArray()));
        var again = new NetworkWriter();
        copy.Serialize(again);
        Assert.Equal(writer.ToArray(), again.ToArray());

        // Counts the frost arrow objects added by sending one shot to the server.
        int Fired(DrowShotMessage shot) { int before = Arrows; shot.Send(NetworkDestination.Server); return Arrows - before; }
        Assert.Equal(5, Fired(message));
        // Sending the same wave again fires nothing, and neither does a shot from 60 units above
        // the aim origin or one with a NaN direction. Because those rejected shots do not use up
        // wave 2, a valid wave 2 still fires its 5 arrows.
        Assert.Equal(0, Fired(message));
        Assert.Equal(0, Fired(Shot(player.aimOrigin + Vector3.up * 60f, Vector3.forward, 2)));
        Assert.Equal(0, Fired(Shot(player.aimOrigin, new Vector3(float.NaN, 0f, 1f), 2)));
        Assert.Equal(5, Fired(Shot(player.aimOrigin, Vector3.forward, 2)));
    }

    [Fact]
    public void GlacierRefundGivesTheStockBackOnlyOnTheOwningSide()
    {
        var player = Host.Spawn();
        var utility = player.skillLocator.utility;
        utility.stock = 0;
        // The refund restores the stock when the player's side has authority. With hasAuthority
        // cleared, the same message leaves the stock at 0.
        new DrowGlacierRefund(player.netId).Send(NetworkDestination.Clients);
        Assert.Equal(1, utility.stock);
        utility.stock = 0;
        player.GetComponent<NetworkIdentity>().hasAuthority = false;
        new DrowGlacierRefund(player.netId).Send(NetworkDestination.Clients);
        Assert.Equal(0, utility.stock);
    }

    [Fact]
    public void GustGeometryFlattensTheAimAndGrowsToItsRange()
    {
        // Aim is flattened onto the ground plane, so (3,4,0) becomes right. A straight-down aim
        // has nothing left after flattening and falls back to forward.
        Assert.Equal(Vector3.right, DrowGustGeometry.Direction(new Vector3(3f, 4f, 0f)));
        Assert.Equal(Vector3.forward, DrowGustGeometry.Direction(Vector3.down));
        // Travel grows with time, reaching half of a 16-unit range at half the duration. It is
        // capped at the full range, as at 5 s.
        Assert.Equal(8f, DrowGustGeometry.Travel(DrowGustGeometry.Duration / 2f, 16f), 4);
        Assert.Equal(16f, DrowGustGeometry.Travel(5f, 16f));
        Assert.Equal(new Vector3(4f, 2.4f, 1.35f), DrowGustGeometry.HalfExtents(16f, 4f, 6f));
    }

    [Fact]
    public void GlacierGeometryTakesTheNearestAllowedGroundWithHeadroom()
    {
        // Placed far out at x 700, so no other scene geometry is hit. The ground's top is at 0 and
        // the ledge's top is at 2.5.
        var at = new Vector3(700f, 0f, 0f);
        var ground = Box(at + Vector3.down * 0.5f, new Vector3(10f, 1f, 10f));
        var ledge = Box(at + Vector3.up * 2f, new Vector3(2f, 1f, 2f));
        Func<Collider, bool> none = c => false;
        int mask = LayerIndex.world.mask;
        // From 3 units up, the nearest ground is the ledge top at 2.5. If the ledge is excluded,
        // the search falls to the ground at 0. From 40 units up, nothing is found.
        Assert.True(DrowGlacierGeometry.TryFind(at + Vector3.up * 3f, mask, none, out var point));
        Assert.Equal(2.5f, point.y, 3);
        Assert.True(DrowGlacierGeometry.TryFind(at + Vector3.up * 3f, mask, c => c == ledge, out point));
        Assert.Equal(0f, point.y, 3);
        Assert.False(DrowGlacierGeometry.TryFind(at + Vector3.up * 40f, mask, none, out _));
        // The ceiling's underside is at 8, which leaves too little headroom over the ground.
        // Excluding the ceiling too makes the ground usable again.
        var ceiling = Box(at + Vector3.up * 8.5f, new Vector3(4f, 1f, 4f));
        Assert.False(DrowGlacierGeometry.TryFind(at + Vector3.up * 3f, mask, c => c == ledge, out _));
        Assert.True(DrowGlacierGeometry.TryFind(at + Vector3.up * 3f, mask, c => c == ledge || c == ceiling, out _));
        // With a standHeight of 4, a search from ground level succeeds even with the ledge and
        // ceiling still there.
        Assert.True(DrowGlacierGeometry.TryFind(at, mask, none, out _, standHeight: 4f));
    }
}
