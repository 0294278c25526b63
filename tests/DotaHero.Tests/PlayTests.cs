/*
 * Drives the survivor's skills through held buttons in the hosted game, then reads lost health,
 * buff counts and move speeds off monsters placed ahead of it. Expected values come from the
 * player's damage, the config coefficients and DrowBalance. The constructor resets the host and
 * forces every roll to fail, so no crits happen unless a test sets its own override; Dispose
 * removes the override. Play fills the loadout before spawning, and Enemy fixes a monster's health
 * so that damage can be read without kills.
 */
using System;
using System.Linq;
using DotaHero.DrowRanger;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace DotaHero.Tests;

/// <summary>The skills through held buttons on a spawned survivor, read on the monsters.</summary>
[Collection("game")]
public class PlayTests : IDisposable
{
    /// <summary>
    /// xUnit constructs and disposes the class around each test, so the roll override never
    /// outlives the test.
    /// </summary>
    public PlayTests()
    {
        Host.Reset();
        // No crits unless forced.
        Util.rollOverride = _ => false;
    }
    /// <summary>
    /// Util.rollOverride is static, so it is cleared for tests run after this one.
    /// </summary>
    public void Dispose() => Util.rollOverride = null;

    // Winter Strike stands in the special slot unless a test names Marksmanship, whose passive would
    // roll an armor-piercing arrow (on Random.value, not a forced roll) at monsters past 15 m.
    static CharacterBody Play(params string[] loadout)
    {
        // Special is set first, so a loadout naming special replaces Winter Strike.
        Host.Choose("special", "Winter Strike");
        // Arguments come as slot and skill pairs; a trailing unpaired argument is ignored.
        for (int i = 0; i + 1 < loadout.Length; i += 2) Host.Choose(loadout[i], loadout[i + 1]);
        return Host.Spawn();
    }

    static CharacterBody Enemy(float metres, float armor = 0f, float health = 10000f)
    {
        var monster = Host.Enemy(metres, armor);
        // Zero level scaling keeps maximum health at the given value, so 10000 absorbs every hit
        // and Lost reads the damage dealt.
        monster.baseMaxHealth = health; monster.levelMaxHealth = 0f;
        monster.RecalculateStats();
        return monster;
    }

    static float Lost(CharacterBody body) => body.maxHealth - body.healthComponent.health;
    static int Frost(CharacterBody body) => body.GetBuffCount(DrowRangerBuffs.FrostArrows);
    /// <summary>
    /// The expected damage of one primary arrow: the player's damage times the configured
    /// coefficient.
    /// </summary>
    static float Arrow => Host.Player.damage * DrowRangerConfig.PrimaryDamage.Value;

    [Fact]
    public void AHeldPrimaryFiresOneArrowPerAttackThatDamagesAndSlows()
    {
        Play();
        var monster = Enemy(20f);
        Host.Hold("primary", 0f); Host.Wait(0.5f);
        // One arrow at 20 m deals one Arrow and adds one frost stack, which cuts speed to 0.85 of
        // base.
        Assert.Equal(Arrow, Lost(monster), 2);
        Assert.Equal(1, Frost(monster));
        Assert.Equal(monster.baseMoveSpeed * 0.85f, monster.moveSpeed, 3);

        Host.Hold("primary", 1.8f); Host.Wait(0.5f);   // 0.5 s an attack at attack speed 1: 4 more
        Assert.Equal(5, Frost(monster));
        Assert.Equal(5 * Arrow, Lost(monster), 2);
    }

    [Fact]
    public void FrostStopsAtTenStacksAndDamageFallsOffPastFortyMetres()
    {
        Play("relic", "Daedalus");   // not Pike, which moves the falloff
        var far = Enemy(60f);
        Host.Hold("primary", 0f); Host.Wait(1f);
        Assert.Equal(Arrow * DrowBalance.Falloff(60f - 0.5f, false), Lost(far), 0.3f);   // to the monster's surface

        var near = Enemy(20f);
        Host.Hold("primary", 6f);
        Assert.Equal(10, Frost(near));
        // Six seconds of holding pass the cap, so the count stops at 10 and the speed is base ×
        // 0.85^10.
        Assert.Equal(near.baseMoveSpeed * MathF.Pow(0.85f, 10), near.moveSpeed, 3);
    }

    [Fact]
    public void HypothermiaMarksWithoutSlowing()
    {
        // The alternative primary adds one mark and no frost stack, so the monster keeps its base
        // speed.
        Play("primary", "Hypothermia");
        var monster = Enemy(20f);
        Host.Hold("primary", 0f); Host.Wait(0.5f);
        Assert.Equal(1, monster.GetBuffCount(DrowRangerBuffs.Hypothermia));
        Assert.Equal(0, Frost(monster));
        Assert.Equal(monster.baseMoveSpeed, monster.moveSpeed, 3);
    }

    [Fact]
    public void AKilledMarkedMonsterBurstsAndTheBurstsChain()
    {
        Play("primary", "Hypothermia");
        var first = Enemy(20f, health: 1f);
        // The first monster dies to the arrow. Its one-stack burst kills the second, 2 m away,
        // whose burst reaches the third, which is 4 m from the first.
        var second = Enemy(22f, health: 10f);   // within the 2 m radius of one stack
        var third = Enemy(24f);                 // within the second's radius only
        Host.Hold("primary", 0f); Host.Wait(1f);
        Assert.False(first.healthComponent.alive);
        Assert.False(second.healthComponent.alive);
        // The third loses exactly one burst's damage, so no arrow struck it and its single mark
        // comes from the burst.
        Assert.Equal(Host.Player.damage * DrowBalance.ExplosionDamage(1), Lost(third), 2);
        Assert.Equal(1, third.GetBuffCount(DrowRangerBuffs.Hypothermia));
    }

    [Fact]
    public void MultishotFiresThreeWavesOfFiveArrows()
    {
        Play();
        var fan = new[] { -16f, -8f, 0f, 8f, 16f }.Select(angle =>   // one monster on each arrow's line
        {
            var monster = Enemy(20f);
            // Quaternion.Euler turns forward by each arrow's yaw, and the monster keeps its own
            // height. The centre monster sits at 19 m, the others at 20 m.
            monster.transform.position = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * (angle == 0f ? 19f : 20f) + Vector3.up * monster.transform.position.y;
            return monster;
        }).ToArray();
        Host.Hold("secondary", 0f); Host.Wait(2f);
        float volleyArrow = Host.Player.damage * DrowRangerConfig.MultishotDamage.Value;
        // Each of the three waves hits every monster once: three stacks and three Multishot
        // arrows' damage apiece.
        Assert.All(fan, m => { Assert.Equal(3, Frost(m)); Assert.Equal(3 * volleyArrow, Lost(m), 2); });
    }

    [Fact]
    public void AVolleyHitsAMonsterOncePerWaveSlowsTheCasterAndRefusesThePrimary()
    {
        var player = Play();
        var monster = Enemy(2.5f);   // close enough for several arrows of a wave to reach it
        Host.Hold("secondary", 0f); Host.Wait(0.2f);
        Assert.Equal(player.baseMoveSpeed * 0.65f, player.moveSpeed, 3);
        // The primary is held during the volley, yet the lost health is only three Multishot hits,
        // so it never fired. Speed is back to base after the volley.
        Host.Hold("primary", 1f); Host.Wait(1f);
        Assert.Equal(3, Frost(monster));
        Assert.Equal(3 * player.damage * DrowRangerConfig.MultishotDamage.Value, Lost(monster), 2);
        Assert.Equal(player.baseMoveSpeed, player.moveSpeed, 3);
    }

    [Fact]
    public void WinterStrikeWindsUpThenPiercesFiveMonstersAddingTenStacks()
    {
        var player = Play("special", "Winter Strike");
        // Six monsters stand in a line from 10 to 20 m; only five are pierced.
        var line = Enumerable.Range(0, 6).Select(i => Enemy(10f + 2f * i)).ToArray();
        Host.Hold("special", 0f); Host.Wait(0.3f);
        Assert.Equal(player.baseMoveSpeed * 0.7f, player.moveSpeed, 3);
        Host.Hold("primary", 0f);   // neither interrupts the wind-up
        Host.Hold("utility", 0f);
        // Nothing is hit 0.3 s into the wind-up, while the caster moves at 0.7 speed.
        Assert.All(line, m => Assert.Equal(0f, Lost(m)));
        Host.Wait(1f);
        Assert.Equal(0f, player.footPosition.z, 2);   // no Gust leap
        // Each pierced monster takes 16 times the player's damage and ten frost stacks; the sixth
        // is untouched.
        Assert.All(line.Take(5), m => { Assert.Equal(16f * player.damage, Lost(m), 2); Assert.Equal(10, Frost(m)); });
        Assert.Equal(0f, Lost(line[5]));
    }

    [Fact]
    public void SkillStatesOnABodyWithoutALoadoutRunToTheirEnd()
    {
        Play();
        // The states run on a monster's Weapon machine, a body without the survivor's loadout.
        // Each must leave that state within two seconds.
        var weapon = EntityStateMachine.FindByCustomName(Enemy(10f).gameObject, "Weapon");
        foreach (var state in new EntityStates.EntityState[] { new DrowFireArrow(), new DrowMultishot(), new DrowWinterStrike() })
        {
            weapon.SetState(state);
            Host.Wait(2f);
            Assert.NotSame(state, weapon.state);
        }
    }

    [Fact]
    public void MarksmanshipsActiveMakesThePrimaryPierceArmor()
    {
        var player = Play("special", "Marksmanship");
        var monster = Enemy(20f, armor: 50f);
        Host.Hold("special", 0f);
        Assert.True(player.HasBuff(DrowRangerBuffs.Marksmanship));
        Host.Hold("primary", 0f); Host.Wait(0.5f);
        // With the active, a shot into 50 armor deals the full PierceDamage coefficient, so armor
        // is ignored. The buff has ended five seconds later.
        Assert.Equal(player.damage * DrowRangerConfig.PierceDamage.Value, Lost(monster), 2);
        Host.Wait(5f);
        Assert.False(player.HasBuff(DrowRangerBuffs.Marksmanship));
    }

    [Fact]
    public void APlainArrowMeetsPositiveArmorAndAPiercingOneKeepsNegativeArmor()
    {
        var player = Play("special", "Marksmanship");
        var near = Enemy(10f, armor: 50f);   // an enemy within 15 m: the passive never pierces
        Host.Hold("primary", 0f); Host.Wait(0.5f);
        // RoR2's armor factor for 50 armor is 100 / (100 + 50), so a plain arrow deals two thirds.
        Assert.Equal(Arrow * 100f / 150f, Lost(near), 2);
        // Removing the near monster lets the next arrows reach the weak one.
        UnityEngine.Object.Destroy(near.gameObject);

        var weak = Enemy(20f, armor: -20f);
        Host.Hold("special", 0f);
        Host.Hold("primary", 0f); Host.Wait(0.5f);
        // Negative armor scales damage by 2 - 100 / (100 + 20), so the piercing arrow still gains
        // from -20 armor.
        Assert.Equal(player.damage * DrowRangerConfig.PierceDamage.Value * (2f - 100f / 120f), Lost(weak), 2);
    }

    [Theory]
    [InlineData("Butterfly", true)]
    [InlineData("Hurricane Pike", false)]
    public void ButterflyAddsAttackSpeedAndBlocksThroughTheCombinedRoll(string relic, bool butterfly)
    {
        var player = Play("relic", relic);
        // Butterfly multiplies attack speed by 1.2; Pike leaves it unchanged.
        Assert.Equal(player.baseAttackSpeed * (butterfly ? 1.2f : 1f), player.attackSpeed, 3);
        float chance = 0f;
        // Records the percent chance passed to the roll and lets every roll succeed, so a hit is
        // blocked whenever a block roll happens at all.
        Util.rollOverride = p => { chance = p; return true; };
        var hit = new DamageInfo { damage = 10f, attacker = Enemy(5f).gameObject, position = player.corePosition };
        player.healthComponent.TakeDamage(hit);
        Assert.Equal(butterfly, hit.rejected);
        Assert.Equal(butterfly ? 0f : 10f, Lost(player), 3);
        if (butterfly) Assert.Equal(DrowBalance.BlockChance(0, true) * 100f, chance, 2);
        // Tougher Times and Butterfly share one roll.
        player.inventory.GiveItem(RoR2Content.Items.Bear, 2);
        hit = new DamageInfo { damage = 10f, attacker = hit.attacker, position = player.corePosition };
        player.healthComponent.TakeDamage(hit);
        Assert.True(hit.rejected);
        // With two Tougher Times the single roll uses BlockChance(2, butterfly). Without Butterfly
        // that is 0.3 / 1.3, Tougher Times' own chance for two stacks.
        Assert.Equal(DrowBalance.BlockChance(2, butterfly) * 100f, chance, 2);
    }

    [Fact]
    public void DaedalusAddsCritChanceAndCritDamage()
    {
        var player = Play("relic", "Daedalus");
        Assert.Equal(player.baseCrit + 30f, player.crit, 3);
        Util.rollOverride = _ => true;
        var monster = Enemy(20f);
        Host.Hold("primary", 0f); Host.Wait(0.5f);
        // Forcing every roll to succeed makes the arrow crit: 30 more crit chance, and the hit
        // lands at 2.25 times an Arrow.
        Assert.Equal(Arrow * 2.25f, Lost(monster), 2);
    }

    [Fact]
    public void PikeSpeedsArrowsExtendsFalloffAndPushesWithinTwelveMetres()
    {
        Play("relic", "Hurricane Pike");
        var far = Enemy(46f);   // past 40 m but short of Pike's 50 m
        Host.Hold("primary", 0f); Host.Wait(0.15f);
        var arrow = UnityEngine.Object.FindObjectOfType<DrowFrostArrowProjectile>();
        // Read 0.15 s after the press, while the arrow is still in flight: its speed is 1.5 times
        // the base arrow speed.
        Assert.Equal(DrowFireArrow.arrowSpeed * 1.5f, arrow.GetComponent<ProjectileSimple>().desiredForwardSpeed, 3);
        Host.Wait(0.5f);
        // At 46 m the damage stays a full Arrow, since Pike moves the falloff start to 50 m.
        Assert.Equal(Arrow, Lost(far), 2);

        var outside = Enemy(13f);
        Host.Hold("primary", 0f); Host.Wait(1f);
        // A monster at 13 m is not pushed, while one at 8 m ends up between 13 and 15 m.
        Assert.Equal(13f, outside.footPosition.z, 1);
        var inside = Enemy(8f);
        Host.Hold("primary", 0f); Host.Wait(1.5f);
        Assert.InRange(inside.footPosition.z, 13f, 15f);
    }
}
