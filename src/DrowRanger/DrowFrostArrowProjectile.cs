/*
 * Server-side hit detection for Drow's arrows: each physics step the projectile sweeps the segment
 * it moved since the previous step, damages each enemy once, and stops at world geometry.
 * Initialize snapshots the owner's damage, team, skin and loadout when the projectile controller
 * initializes, with Start as a fallback. The kind and piercing fields pick falloff, proc
 * coefficient, debuff stacks, damage source and how many hits end the arrow, and Impact picks the
 * matching visual. waveHits, when assigned, is a set shared between arrows so a volley hits each
 * target once.
 */
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger {
    public sealed class DrowFrostArrowProjectile : MonoBehaviour {
        private ProjectileController controller;
        private ProjectileDamage projectileDamage;
        public DrowArrowKind kind;
        public bool piercing;
        internal HashSet<HealthComponent> waveHits;
        /// <summary>
        /// Per-arrow set: a piercing arrow overlaps the same target over several steps and must
        /// damage it only once.
        /// </summary>
        private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        private CharacterBody owner;
        private Vector3 previous;
        private bool hypothermia, pike, initialized, arcana;
        private float travelled, sourceDamage;
        private TeamIndex sourceTeam;
        private int hitCount;

        private void Awake() {
            controller = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
            previous = transform.position;
            controller.onInitialized += Initialize;
        }
        /// <summary>
        /// Fallback for when onInitialized has not fired by Start; the initialized flag prevents a
        /// second run.
        /// </summary>
        private void Start() { if (!initialized) Initialize(controller); }

        private void Initialize(ProjectileController ignored) {
            initialized = true;
            owner = controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
            arcana = owner && owner.skinIndex == 1u;
            // Without an owner, base damage is recovered by dividing projectile damage by the
            // coefficient for its kind, e.g. a Winter arrow of 320 damage gives 320 / 16 = 20.
            sourceDamage = owner ? owner.damage
                : projectileDamage.damage / (kind == DrowArrowKind.Winter ? 16f
                : kind == DrowArrowKind.Multishot ? DrowRangerConfig.MultishotDamage.Value
                : piercing ? DrowRangerConfig.PierceDamage.Value 
                : DrowRangerConfig.PrimaryDamage.Value);
            sourceTeam = controller.teamFilter.teamIndex;
            DrowLoadout loadout = DrowLoadout.Of(owner);
            hypothermia = loadout && loadout.Hypothermia;
            pike = loadout && loadout.Relic == DrowRelic.Pike;
        }

        private void FixedUpdate() {
            if (!NetworkServer.active) return;
            Vector3 end = transform.position;
            Vector3 travel = end - previous;
            float frameLength = travel.magnitude;
            // Skips steps with no movement, which also avoids dividing by a zero length when the
            // direction is normalized below.
            if (frameLength < 0.0001f) return;
            // Lifetime range is 1000 units; the last sweep is clipped to what remains, so an arrow
            // at 990 that moves 30 only checks 10.
            float remaining = 1000f - travelled;
            if (remaining <= 0f) { Destroy(gameObject); return; }
            float length = Mathf.Min(frameLength, remaining);
            foreach (DrowSweepHit sweepHit in DrowSweepGeometry.Query(previous, travel / frameLength, length,
                (int)LayerIndex.entityPrecise.mask | (int)LayerIndex.world.mask)) {
                HurtBox hurtBox = sweepHit.collider.GetComponent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                // A collider without a HurtBox is ignored unless it is on the world layer, which
                // ends the arrow with an impact effect.
                if (!hurtBox) { if (sweepHit.collider.gameObject.layer == LayerIndex.world.intVal) { Impact(sweepHit.point); Destroy(gameObject); return; } continue; }
                if (!health || !health.alive || !health.body || !health.body.teamComponent || !controller.teamFilter
                    || health.body.teamComponent.teamIndex == controller.teamFilter.teamIndex || !hit.Add(health)) continue;
                // The shared wave set is checked after the per-arrow set, so a target already hit
                // by another arrow is still recorded here and skipped quickly on later steps.
                if (waveHits != null && !waveHits.Add(health)) continue;
                float effectDamage = projectileDamage.damage;
                if (kind == DrowArrowKind.Primary) {
                    // Only Primary arrows lose damage with distance, measured as the path already
                    // travelled plus the distance into this sweep.
                    effectDamage *= DrowBalance.Falloff(travelled + sweepHit.distance, pike);
                }
                if (DrowCombat.Hit(health, owner, gameObject, sweepHit.point, effectDamage, projectileDamage.crit, kind == DrowArrowKind.Winter ? DrowBalance.WinterProc : piercing ? DrowBalance.PiercingProc : DrowBalance.ArrowProc, hypothermia,
                    kind == DrowArrowKind.Winter ? 10 : 1, piercing || kind == DrowArrowKind.Winter, controller.procChainMask,
                    kind == DrowArrowKind.Primary ? DamageSource.Primary : kind == DrowArrowKind.Multishot ? DamageSource.Secondary : DamageSource.Special,
                    sourceDamage, sourceTeam, hurtBox.damageModifier, arcana) && kind == DrowArrowKind.Primary && pike && owner) {
                    Vector3 direction = health.body.corePosition - owner.corePosition;
                    if ((owner.corePosition - health.body.corePosition).sqrMagnitude <= 144f) DrowCombat.Push(health, direction, 6f);
                }
                Impact(sweepHit.point); ++hitCount;
                // A Primary arrow stops at its first target and a Winter arrow after five counted
                // hits; other kinds fly on until range or world geometry.
                if (kind == DrowArrowKind.Primary || (kind == DrowArrowKind.Winter && hitCount >= 5)) { Destroy(gameObject); return; }
            }
            travelled += length;
            // previous advances only after a full sweep, so the next step starts exactly where
            // this one ended.
            previous = end;
            if (travelled >= 1000f) Destroy(gameObject);
        }

        private void Impact(Vector3 point) {
            bool special = piercing || kind == DrowArrowKind.Winter;
            GameObject prefab = arcana
                ? special ? DrowPresentation.ArcanaPiercingImpact : DrowPresentation.ArcanaImpact
                : special ? DrowPresentation.PiercingImpact : DrowPresentation.Impact;
            // Winter's own effects override the piercing-or-normal choice made above.
            if (kind == DrowArrowKind.Winter) prefab = arcana ? DrowPresentation.ArcanaWinterImpact : DrowPresentation.WinterImpact;
            DrowPresentation.Spawn(prefab, point, 1f, Util.QuaternionSafeLookRotation(transform.forward));
        }
    }
}
