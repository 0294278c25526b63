/*
 * A channelled volley: entry takes its length from attack speed and flags the loadout as
 * volleying. The authority draws a cast id, which is serialized to the other peers, and the server
 * registers the shot under that id. FixedUpdate fires three waves, each sent through DrowNetwork
 * with its wave index and the cast id. OnExit stops the channel sound and clears the volley flag.
 */
namespace DotaHero.DrowRanger;

using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

public class DrowMultishot : BaseSkillState
{
    public static float baseDuration = 1.35f;
    public static float arrowSpeed = 150f;

    private float duration;
    private int waves;
    private uint castId;
    private DrowPcmOutput.Voice sound;
    private DrowLoadout loadout;

    public override void OnEnter()
    {
        base.OnEnter();
        duration = DrowBalance.VolleyDuration(attackSpeedStat);
        loadout = DrowLoadout.Of(characterBody);
        loadout?.SetVolley(true);
        if (loadout) loadout.VolleyPlaybackRate = 1.6f / duration;
        if (isAuthority && loadout)
            castId = loadout.NextCast();
        if (NetworkServer.active && loadout)
            loadout.BeginShot(castId, DrowArrowKind.Multishot, duration);
        characterBody.SetAimTimer(2f);
        characterBody.isSprinting = false;
        var animator = GetModelAnimator();
        if (animator)
            animator.SetTrigger("Multishot");
        sound = DrowAudio.Play("multishot_channel", characterBody.corePosition, 0.45f, transform);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        characterBody.isSprinting = false;
        // A while loop, unlike an if, can fire more than one wave if a single tick crosses several
        // thresholds. With a 1.2 s duration the waves fire at 0.2, 0.6 and 1.0 s, that is at 1/6,
        // 1/2 and 5/6 of the duration.
        while (waves < 3 && fixedAge >= duration * (1f / 6f + waves / 3f))
        {
            waves++;
            FireWave();
        }
        if (isAuthority && fixedAge >= duration)
            outer.SetNextStateToMain();
    }

    private void FireWave()
    {
        DrowAudio.Play("arrow", characterBody.corePosition, 0.55f);
        if (!isAuthority)
            return;
        var ray = DrowAim.GetProjectileRay(gameObject, GetAimRay(), DrowProjectileFire.ProjectileSpeed(characterBody, arrowSpeed));
        // waves has already been incremented, so waves - 1 gives the indices 0, 1 and 2.
        DrowNetwork.Fire(characterBody, ray, DrowArrowKind.Multishot, waves - 1, castId);
    }

    /// <summary>
    /// Only the authority assigns castId in OnEnter, so the other peers receive it here.
    /// </summary>
    public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(castId); }
    public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); castId = reader.ReadUInt32(); }
    public override void OnExit() { sound?.Stop(); loadout?.SetVolley(false); base.OnExit(); }
    /// <summary>
    /// Only interrupts of PrioritySkill priority or higher can cut the volley short.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
