/*
 * A repeating primary-attack state that scales its length by attack speed and releases one arrow
 * 30% of the way through. At the end, the authority starts a fresh instance while the primary
 * button is held, or otherwise returns to the main state. The chance that the arrow pierces comes
 * from DrowBalance, given the Marksmanship loadout flag, the Marksmanship buff and whether an
 * enemy is nearby. The projectile itself is spawned through DrowProjectileFire.
 */
namespace DotaHero.DrowRanger;

using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

public class DrowFireArrow : BaseSkillState
{
    public static float baseDuration = 0.5f;
    public static float damageCoefficient = 2.6f;
    public static float arrowSpeed = 120f;

    private float duration;
    private bool fired;

    public override void OnEnter()
    {
        base.OnEnter();
        // Mathf.Max keeps a zero or negative attack speed from dividing by zero. At attack speed 2
        // the duration is 0.5 / 2 = 0.25 s, so the arrow leaves at 0.075 s.
        duration = baseDuration / Mathf.Max(0.01f, attackSpeedStat);
        characterBody.SetAimTimer(2f);
        characterBody.isSprinting = false;
        // The playback rate grows as the duration shrinks: at 0.25 s it is 0.42 / 0.25 = 1.68.
        // OnExit sets it back to 0.
        DrowLoadout.Of(characterBody)?.AttackPlaybackRate = 0.42f / duration;
        var animator = GetModelAnimator();
        DrowAnimationTiming.BeginAttack(animator, duration);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        characterBody.isSprinting = false;
        // The fired flag limits each instance to one release, even though every later tick also
        // passes the threshold.
        if (!fired && fixedAge >= duration * 0.3f)
        {
            fired = true;
            Fire();
        }
        if (isAuthority && fixedAge >= duration)
        {
            // Holding the button starts a new instance instead of resetting this one, so fired and
            // duration start fresh.
            if (inputBank.skill1.down)
                outer.SetNextState(new DrowFireArrow());
            else
                outer.SetNextStateToMain();
        }
    }

    private void Fire()
    {
        DrowAnimationTiming.SampleRelease(GetModelAnimator());
        DrowAudio.Play("arrow", characterBody.corePosition, 0.5f);
        DrowAudio.Play("frost", characterBody.corePosition, 0.22f);
        GetComponent<DrowVoice>()?.Attack();
        // Animation, sounds and voice run on every peer. Only the authority rolls the pierce
        // chance, picks the damage and spawns the arrow.
        if (!isAuthority)
            return;
        var loadout = DrowLoadout.Of(characterBody);
        float chance = DrowBalance.PierceChance(
            loadout && loadout.Marksmanship, characterBody.HasBuff(DrowRangerBuffs.Marksmanship),
            DrowProjectileFire.HasNearbyEnemy(characterBody));
        // A chance of 0 never pierces. A chance of 0.25 pierces when Random.value falls below
        // 0.25, and the piercing damage setting then replaces the primary one.
        bool piercing = chance > 0f && UnityEngine.Random.value < chance;
        float coeff = piercing ? DrowRangerConfig.PierceDamage.Value : DrowRangerConfig.PrimaryDamage.Value;
        var ray = DrowAim.GetProjectileRay(gameObject, GetAimRay(), DrowProjectileFire.ProjectileSpeed(characterBody, arrowSpeed));
        DrowProjectileFire.Fire(characterBody, ray, damageStat * coeff, RollCrit(), arrowSpeed, piercing);
    }

    public override void OnExit()
    {
        var loadout = DrowLoadout.Of(characterBody);
        if (loadout)
            loadout.AttackPlaybackRate = 0f;
        base.OnExit();
    }

    /// <summary>
    /// Only interrupts of Skill priority or higher can end this state early.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}
