/*
 * Tests how the drow hero looks in play: skin swaps, display model, shader conversion, frost
 * overlay, marksmanship aura, winter arrow helix trail, air blend, animator parameters, ghost
 * teardown and cape motion. Each test starts from a reset shared host and drives it in simulated
 * time. Tests spawn bodies and enemies, hold skill inputs for given seconds, then wait. They check
 * scene objects, buffs, renderer and animator state. Seen watches the scene root at every fixed
 * step, so effects that come and go during an action are still caught.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotaHero.DrowRanger;
using DotaItemDisplays;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DotaHero.Tests;

/// <summary>
/// xUnit runs tests in the same collection one at a time, so these tests never share the static
/// host with a parallel test.
/// </summary>
[Collection("game")]
public class PresentationTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs before each one.
    /// </summary>
    public PresentationTests() => Host.Reset();

    // Names of the scene's root objects seen at any fixed step while act runs.
    static HashSet<string> Seen(Action act)
    {
        var seen = new HashSet<string>();
        Action look = () => { foreach (var root in World.Roots) seen.Add(root.name); };
        // The handler is removed in finally, so a throwing act does not leave it attached to later
        // tests.
        World.onFixedStep += look;
        try { act(); } finally { World.onFixedStep -= look; }
        return seen;
    }

    [Fact]
    public void ArcanaSkinSwapsModelMuzzleItemAnchorsArrowsAndEffects()
    {
        // Skin index 1 is the arcana skin, matching the skins[1] entries read from each item
        // display binding below.
        Host.Skin = 1;
        var body = Host.Spawn();
        var model = body.modelLocator.modelTransform;
        var arcana = model.Find("Arcana");
        Assert.True(arcana.gameObject.activeSelf && !model.Find("Default").gameObject.activeSelf);
        Assert.Same(arcana.GetComponent<Animator>(), body.modelLocator.modelAnimator);
        Assert.NotNull(body.modelLocator.modelAnimator.runtimeAnimatorController);
        var muzzle = model.GetComponent<ChildLocator>().FindChild("Muzzle");
        Assert.Equal("drow_arcana_weapon_fore_end_end", muzzle.parent.name);
        var rig = model.GetComponent<ItemDisplayRig>();
        // For skin 1, every item anchor must sit under that skin's bone, inside the arcana model,
        // at that skin's local position to within a squared distance of 1e-8.
        Assert.All(rig.bindings, b =>
        {
            Assert.Same(b.skins[1].bone, b.anchor.parent);
            Assert.True(b.anchor.IsChildOf(arcana));
            Assert.True((b.skins[1].position - b.anchor.localPosition).sqrMagnitude < 1e-8f);
        });

        Host.Enemy(20f, 1000f);
        // Half a second of primary fire plus a second of waiting lets arrows launch and reach the
        // enemy 20 units away, so both launch and impact effects have a chance to appear.
        var seen = Seen(() => { Host.Hold("primary", 0.5f); Host.Wait(1f); });
        Assert.Contains("DrowArcanaArrow(Clone)", seen);
        Assert.DoesNotContain("DrowArrow(Clone)", seen);
        Assert.Contains("DrowArcanaArrowLaunchRuntime(Clone)", seen);
        Assert.Contains("DrowArcanaArrowImpactRuntime(Clone)", seen);
    }

    [Fact]
    public void DisplayModelOpensOnTheDefaultSkinAndSwitches()
    {
        var display = Host.Display = Object.Instantiate(Host.Survivor.displayPrefab);
        // One fixed step lets the display prefab finish its startup before the active model is
        // checked.
        Host.Wait(Time.fixedDeltaTime);
        GameObject normal = display.transform.Find("Default").gameObject, arcana = display.transform.Find("Arcana").gameObject;
        Assert.True(normal.activeSelf && !arcana.activeSelf);
        var skins = display.GetComponent<ModelSkinController>();
        skins.ApplySkin(1);
        Assert.True(arcana.activeSelf && !normal.activeSelf);
        skins.ApplySkin(0);
        Assert.True(normal.activeSelf && !arcana.activeSelf);
    }

    [Fact]
    public void BundleMaterialsMoveOntoTheGameShaderHandingOnTheNormalMap()
    {
        var model = Host.Survivor.bodyPrefab.GetComponent<ModelLocator>().modelTransform;
        var gameShader = model.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.shader;
        Assert.Equal("Hopoo Games/Deferred/Standard", gameShader.name);
        // A red Standard material with a _BumpMap texture; after conversion it must use the body's
        // game shader, with the same texture now under _NormalTex and the color unchanged.
        var normal = new Texture2D(4, 4);
        var material = new Material(Shader.Find("Standard")) { color = Color.red };
        material.SetTexture("_BumpMap", normal);
        DotaHero.Modules.Materials.ConvertDefaultShaderToHopoo(material);
        Assert.Same(gameShader, material.shader);
        Assert.Same(normal, material.GetTexture("_NormalTex"));
        Assert.Equal(Color.red, material.color);
    }

    [Fact]
    public void MarkedBodyGetsAFrostOverlayFollowingItsStacksUntilTheyLapse()
    {
        Host.Spawn();
        var enemy = Host.Enemy(15f, 1000f);
        var model = enemy.modelLocator.modelTransform.GetComponent<CharacterModel>();
        Host.Hold("primary", 1f);
        Host.Wait(0.5f);
        int stacks = enemy.GetBuffCount(DrowRangerBuffs.FrostArrows);
        // A second of fire with a 0.5 s wait leaves between 2 and 10 stacks, so the strength check
        // below covers a value between 0.2 and 1.
        Assert.InRange(stacks, 2, 10);
        var overlay = Assert.Single(model.temporaryOverlays);
        // Overlay strength is stacks divided by ten, so 4 stacks give 0.4.
        Assert.Equal(stacks / 10f, overlay.materialInstance.GetFloat("_Strength"), 4);
        Assert.Equal("texIsFrozenNormal", overlay.materialInstance.GetTexture("_BumpMap").name);
        // After 3.5 more seconds without hits the stacks lapse, and the overlay must be removed,
        // not just left at zero strength.
        Host.Wait(3.5f);
        Assert.Equal(0, enemy.GetBuffCount(DrowRangerBuffs.FrostArrows));
        Assert.Empty(model.temporaryOverlays);
    }

    [Fact]
    public void MarksmanshipBuffBringsTheAuraAndItsEndReleasesIt()
    {
        var body = Host.Spawn();
        // A hold of zero seconds taps the skill once.
        Host.Hold("special", 0f);
        Assert.True(body.HasBuff(DrowRangerBuffs.Marksmanship));
        var aura = body.transform.Find("DrowActiveAura(Clone)");
        Assert.True(aura && aura.gameObject.activeInHierarchy);
        Host.Wait(6f);
        Assert.False(body.HasBuff(DrowRangerBuffs.Marksmanship));
        // Unity's bool conversion of a destroyed Transform is false, so this checks that the aura
        // object itself was destroyed.
        Assert.False(aura);
    }

    [Fact]
    public void WinterHelixSpacingCapTeleportAndStop()
    {
        var ghost = Object.Instantiate(DrowRangerProjectiles.winterArrow.GetComponent<ProjectileController>().ghostPrefab);
        var helix = ghost.GetComponent<DrowWinterHelix>();
        var strand = ghost.transform.Find("WinterHelix0").GetComponent<TrailRenderer>();
        // The first sample only seeds one point. One unit of travel then adds 4 samples, giving
        // the strand 5 points. A 60-unit step is capped at MaxSamplesPerStep. A jump to 200 units
        // is taken as a teleport and adds a single sample, without filling the gap.
        helix.Sample(Vector3.zero, Quaternion.identity);
        Assert.Equal(1, helix.LastStepSamples);
        helix.Sample(Vector3.forward, Quaternion.identity);
        Assert.Equal(4, helix.LastStepSamples);
        Assert.Equal(5, strand.positionCount);
        helix.Sample(Vector3.forward * 60f, Quaternion.identity);
        Assert.Equal(DrowWinterHelix.MaxSamplesPerStep, helix.LastStepSamples);
        helix.Sample(Vector3.forward * 200f, Quaternion.identity);
        Assert.Equal(1, helix.LastStepSamples);
        // Once stopped, later samples add nothing and the strand stops emitting.
        helix.StopSampling();
        helix.Sample(Vector3.forward * 201f, Quaternion.identity);
        Assert.Equal(0, helix.LastStepSamples);
        Assert.False(strand.emitting);
        Object.Destroy(ghost);
    }

    [Fact]
    public void AirBlendHoldsAStillLandingBrieflyButNotAMovingOne()
    {
        var still = new DrowAirBlend();
        var moving = new DrowAirBlend();
        // Ten airborne updates of 0.1 s each put both blends fully in the air before landing.
        for (int i = 0; i < 10; i++) { still.Update(false, false, 0f, 0.1f); moving.Update(false, false, 0f, 0.1f); }
        // A landing with zero speed holds the air blend at 1 for two 0.1 s updates and then drops
        // it to 0. A landing at speed 0.5 with a 0.05 s step gives 0.4 at once.
        Assert.Equal(1f, still.Update(true, false, 0f, 0.1f));
        Assert.Equal(1f, still.Update(true, false, 0f, 0.1f));
        Assert.Equal(0f, still.Update(true, false, 0f, 0.1f));
        Assert.Equal(0.4f, moving.Update(true, false, 0.5f, 0.05f), 4);
    }

    [Fact]
    public void AnimatorDriverSetsParametersFromTheLoadoutAndTheBody()
    {
        var body = Host.Spawn();
        var animator = body.modelLocator.modelAnimator;
        var loadout = DrowLoadout.Of(body);
        // With no overrides, the AttackSpeed parameter is the body's attack speed times 0.84.
        Assert.Equal(body.attackSpeed * 0.84f, animator.GetFloat("AttackSpeed"), 4);
        Assert.True(animator.GetBool("Grounded"));
        loadout.AttackPlaybackRate = 0.5f;
        loadout.VolleyPlaybackRate = 2f;
        body.AddBuff(DrowRangerBuffs.SteadyAim);
        // The new loadout rates and the SteadyAim buff show up in the animator only after a fixed
        // step.
        Host.Wait(Time.fixedDeltaTime);
        Assert.Equal(0.5f, animator.GetFloat("AttackSpeed"));
        Assert.Equal(2f, animator.GetFloat("MultishotSpeed"));
        Assert.True(animator.GetBool("Marksmanship"));
        body.healthComponent.TakeDamage(new DamageInfo { damage = 10000f, position = body.corePosition });
        Host.Wait(0.2f);
        // The death trigger must be set exactly once across the 0.2 s of steps after the lethal
        // hit.
        Assert.Single(animator.calls, c => c == "SetTrigger:Death");
    }

    [Fact]
    public void GhostTrailReleasesWorldParticlesAndTrailsWithItsProjectile()
    {
        var projectile = Object.Instantiate(DrowRangerProjectiles.winterArrow, Vector3.up * 50f, Quaternion.identity);
        Host.Wait(Time.fixedDeltaTime);
        var ghost = projectile.GetComponent<ProjectileController>().ghost;
        var particles = ghost.GetComponentsInChildren<ParticleSystem>(true);
        // Only world-space particle systems are expected to outlive the ghost; local-space ones
        // are expected to go with it.
        var world = particles.Where(p => p.main.simulationSpace == ParticleSystemSimulationSpace.World).ToArray();
        var trails = ghost.GetComponentsInChildren<TrailRenderer>(true);
        Assert.True(world.Length > 0 && trails.Length > 0);
        Object.Destroy(projectile);
        // One step after the projectile is destroyed, the ghost is gone. Its world-space particles
        // and trails must be detached to the scene root and stopped, and the rest destroyed.
        Host.Wait(Time.fixedDeltaTime);
        Assert.False(ghost);
        Assert.All(world, p => { Assert.True(p && p.transform.parent == null); Assert.False(p.isPlaying); });
        Assert.All(trails, t => { Assert.True(t && t.transform.parent == null); Assert.False(t.emitting); });
        Assert.All(particles.Except(world), p => Assert.False(p));
        // Detached trails are kept until their fade time has passed, plus a 0.2 s margin, and must
        // be destroyed after that.
        Host.Wait(trails.Max(t => t.time) + 0.2f);
        Assert.All(trails, t => Assert.False(t));
    }

    [Fact]
    public void SecondaryMotionRestoresThePoseItOffset()
    {
        var rig = new GameObject("Rig");
        var cape = new GameObject("cape_R2_1").transform;
        cape.SetParent(rig.transform, false);
        var pose = cape.localRotation = Quaternion.Euler(10f, 0f, 0f);
        // The component is given no reference to the bone, so it must find the bone under the rig
        // by itself; the bone name is kept as it is.
        var motion = rig.AddComponent<DrowSecondaryMotion>();
        motion.Sample(1f, 0.02f, new Vector3(6f, 0f, 0f), true);
        Assert.NotEqual(pose, cape.localRotation);
        motion.RestorePose();
        Assert.Equal(pose, cape.localRotation);
        // Turning off the rig after a sample must put the bone back too, without an explicit
        // RestorePose call.
        motion.Sample(1.02f, 0.02f, new Vector3(6f, 0f, 0f), true);
        rig.SetActive(false);
        Assert.Equal(pose, cape.localRotation);
        Object.Destroy(rig);
    }
}
