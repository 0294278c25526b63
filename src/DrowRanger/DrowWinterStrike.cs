/*
 * A single charged shot: entry sets the draw time from attack speed and flags the loadout as
 * winter. The authority draws a cast id, which is serialized to the other peers, and the server
 * registers the shot. When fixedAge reaches the full duration, every peer plays the release
 * animation and sound. The authority then sends one Winter arrow through DrowNetwork and leaves
 * the state on the same tick.
 */
namespace DotaHero.DrowRanger;

using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

public class DrowWinterStrike : BaseSkillState
{
    public static float arrowSpeed = 180f;

    private float duration;
    private bool fired;
    private uint castId;
    private DrowLoadout loadout;

    public override void OnEnter()
    {
        base.OnEnter();
        // The draw takes 0.75 s at attack speed 1, and 0.5 s at attack speed 1.5. The 0.01 floor
        // guards against dividing by zero.
        duration = 0.75f / Mathf.Max(0.01f, attackSpeedStat);
        // The aim timer lasts one second past the release.
        characterBody.SetAimTimer(duration + 1f);
        loadout = DrowLoadout.Of(characterBody);
        loadout?.SetWinter(true);
        if (loadout) loadout.AttackPlaybackRate = 0.126f / duration;
        if (isAuthority && loadout)
            castId = loadout.NextCast();
        if (NetworkServer.active && loadout)
            loadout.BeginShot(castId, DrowArrowKind.Winter, duration);
        characterBody.isSprinting = false;
        var animator = GetModelAnimator();
        // BeginAttack receives duration / 0.3, which is 2.5 s for a 0.75 s draw. The primary
        // releases at 0.3 of the value it passes, and here that point falls at duration.
        DrowAnimationTiming.BeginAttack(animator, duration / 0.3f);
        DrowAudio.Play("multishot_channel", characterBody.corePosition, 0.35f, transform);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        characterBody.isSprinting = false;
        if (!fired && fixedAge >= duration)
        {
            fired = true;
            DrowAnimationTiming.SampleRelease(GetModelAnimator());
            DrowAudio.Play("arrow", characterBody.corePosition, 0.8f);
            if (isAuthority)
            {
                var ray = DrowAim.GetProjectileRay(gameObject, GetAimRay(),
                    DrowProjectileFire.ProjectileSpeed(characterBody, arrowSpeed));
                DrowNetwork.Fire(characterBody, ray, DrowArrowKind.Winter, 0, castId);
            }
        }
        // The authority leaves on the tick it fires, so the arrow is sent before the exit.
        if (isAuthority && fired)
            outer.SetNextStateToMain();
    }

    public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(castId); }
    public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); castId = reader.ReadUInt32(); }
    /// <summary>
    /// These resets also run if the state is interrupted before firing.
    /// </summary>
    public override void OnExit() { if (loadout) loadout.AttackPlaybackRate = 0f; loadout?.SetWinter(false); base.OnExit(); }
    /// <summary>
    /// Death priority means ordinary skill interrupts cannot cancel the shot.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
}
