/*
 * Applies Drow's server-side hits and knockback. Hit builds a DamageInfo, publishes the hit's
 * frost data in Pending while TakeDamage runs, then applies frost and fires the global on-hit
 * events. Push launches a non-boss target horizontally with a fixed upward lift.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger
{
    internal static class DrowCombat
    {
        internal sealed class PendingHit { public bool hypothermia, sourceArcana; public int stacks; public float sourceDamage; public TeamIndex sourceTeam; }
        /// <summary>
        /// Keyed by victim, holds the frost data of the hit currently being dealt to that victim,
        /// so code running inside TakeDamage can read it.
        /// </summary>
        internal static readonly Dictionary<HealthComponent, PendingHit> Pending = new();
        internal static readonly DamageAPI.ModdedDamageType IgnorePositiveArmor = DamageAPI.ReserveDamageType();

        public static bool Hit(HealthComponent victim, CharacterBody owner, GameObject inflictor, Vector3 point, float damage, bool crit, float proc, bool hypothermia, int stacks, bool pierce = false, ProcChainMask chain = default, DamageSource source = default, float savedDamage = 0, TeamIndex savedTeam = TeamIndex.Neutral, HurtBox.DamageModifier modifier = HurtBox.DamageModifier.Normal, bool sourceArcana = false) {
            if (!NetworkServer.active || !victim || !victim.alive) return false;
            var info = new DamageInfo {
                attacker = owner ? owner.gameObject : null,
                inflictor = inflictor,
                position = point,
                damage = damage,
                crit = crit,
                procCoefficient = proc,
                procChainMask = chain,
                damageType = new(DamageType.Generic, DamageTypeExtended.Generic, source)
            };
            info.ModifyDamageInfo(modifier);
            if (pierce) DamageAPI.AddModdedDamageType(info, IgnorePositiveArmor);
            Pending.TryGetValue(victim, out var parent);
            // When the owner is gone, the saved damage and team are used instead of the owner's.
            Pending[victim] = new() { hypothermia = hypothermia, sourceArcana = sourceArcana, stacks = stacks, sourceDamage = owner ? owner.damage : savedDamage, sourceTeam = owner && owner.teamComponent ? owner.teamComponent.teamIndex : savedTeam };
            // Restoring the outer entry keeps a nested hit on the same victim from erasing it. The
            // finally block clears the entry even if TakeDamage throws.
            try { victim.TakeDamage(info); } finally { if (parent != null) Pending[victim] = parent; else Pending.Remove(victim); }
            // Rejected damage gets no frost and no on-hit events.
            if (info.rejected) return false;
            if (victim && victim.alive) DrowFrostArrows.ApplySource(victim, owner, hypothermia, stacks, owner ? owner.damage : savedDamage, owner && owner.teamComponent ? owner.teamComponent.teamIndex : savedTeam, sourceArcana);
            GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
            return true;
        }

        public static void Push(HealthComponent target, Vector3 direction, float distance) {
            if (!NetworkServer.active || !target || !target.alive || !target.body || target.body.isBoss) return;
            direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            // A vertical or zero direction flattens to nothing, and the push is skipped.
            if (direction.sqrMagnitude < 0.01f) return;
            // This is the time the 7 up-speed takes to rise and fall back. With gravity −30 it is
            // about 0.47 s, so the horizontal speed becomes distance / 0.47.
            float flightTime = 14 / Mathf.Max(1, Mathf.Abs(Physics.gravity.y));
            PhysForceInfo force = PhysForceInfo.Create();
            force.force = direction * (distance / flightTime) + Vector3.up * 7;
            force.massIsOne = true;
            force.ignoreGroundStick = true;
            force.disableAirControlUntilCollision = true;
            force.respectKnockupImmune = true;
            force.doNotExceed = true;
            target.TakeDamageForce(force);
        }
    }
}
