#nullable enable

using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger {
    /// <summary>Server-side projectile motion and hit resolution for every Drow arrow.
    ///     Default arrows stop at the first body hit, Winter arrows stop after their fifth hit,
    ///     and every arrow stops on world geometry or at its maximum travel.</summary>
    public sealed class DrowFrostArrowProjectile : MonoBehaviour {
        public DrowArrowKind kind;
        public bool piercing;
        /// <summary>
        /// Shared with sibling arrows of one volley so each enemy is struck at most once by that
        /// volley; when null only the per-arrow set applies.
        /// </summary>
        internal HashSet<HealthComponent>? waveHits;
        private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        private ProjectileController? controller;
        private ProjectileDamage? projectileDamage;
        private CharacterBody? owner;
        private Vector3 previous;
        private bool hypothermia, pike, initialized, arcana;
        private float travelled, sourceDamage;
        private TeamIndex sourceTeam;
        private int hitCount;

        private void Awake() {
            controller = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
            previous = transform.position;
            // Owner-dependent state is read once the controller has been initialised.
            controller.onInitialized += Initialize;
        }

        private void Start() {
            // Fallback for a controller that has not raised its initialisation callback yet.
            if (!initialized) Initialize(controller!);
        }

        private void Initialize(ProjectileController ignored) {
            initialized = true;
            owner = controller!.owner ? controller.owner.GetComponent<CharacterBody>() : null;
            arcana = owner && owner.skinIndex == 1;
            // Without an owner, the damage coefficient is divided back out of the projectile
            // damage to recover the source damage; Winter uses a fixed coefficient of 16.
            sourceDamage = owner ? owner.damage : projectileDamage!.damage /
                (kind == DrowArrowKind.Winter ? 16f :
                 kind == DrowArrowKind.Multishot ? DrowRangerConfig.MultishotDamage.Value :
                 piercing ? DrowRangerConfig.PierceDamage.Value : DrowRangerConfig.PrimaryDamage.Value);
            sourceTeam = controller.teamFilter.teamIndex;
            var loadout = DrowLoadout.Of(owner);
            hypothermia = loadout && loadout.Hypothermia;
            pike = loadout && loadout.Relic == DrowRelic.Pike;
        }

        private void FixedUpdate() {
            if (!NetworkServer.active) return;
            Vector3 current = transform.position;
            Vector3 delta = current - previous;
            float distance = delta.magnitude;
            // A projectile that has not moved this frame skips the sweep, which also keeps the
            // division by distance below well defined.
            if (distance < 0.0001f) return;
            // Clamping the query to the remaining budget stops hits beyond the 4000-unit range,
            // e.g. 3990 travelled with a 25-unit step sweeps only 10.
            float remaining = 4000f - travelled;
            float query = Mathf.Min(distance, remaining);
            var results = DrowSweepGeometry.Query(previous, delta / distance, query, LayerIndex.CommonMasks.bullet);

            foreach (DrowSweepHit rayHit in results) {
                HurtBox? victim = rayHit.collider.GetComponent<HurtBox>();
                HealthComponent? health = victim ? victim.healthComponent : null;
                // Non-hurtbox colliders only end the arrow when they are world geometry; other
                // layers are skipped.
                if (!victim) {
                    if (rayHit.collider.gameObject.layer == LayerIndex.world.intVal) {
                        Impact(rayHit.point);
                        Destroy(gameObject);
                        return;
                    }
                    continue;
                }
                // Order matters: hit.Add records the victim before waveHits is checked, so an
                // enemy rejected by the volley set is still never retried by this arrow.
                if (!health || !health.alive || !health.body || !health.body.teamComponent || !controller!.teamFilter ||
                    health.body.teamComponent.teamIndex == controller.teamFilter.teamIndex || !hit.Add(health) ||
                    waveHits is not null && !waveHits.Add(health)) {
                    continue;
                }
                float damage = projectileDamage!.damage;
                // Falloff uses the distance at the exact contact point, not the distance at the
                // start of the frame.
                if (kind == DrowArrowKind.Default) damage *= DrowBalance.Falloff(travelled + rayHit.distance, pike);
                // The Pike push applies only when the hit landed, to a Default arrow, with the
                // target within 12 units (144 is 12 squared).
                if (DrowCombat.Hit(health, owner!, gameObject, rayHit.point, damage, projectileDamage.crit,
                    kind == DrowArrowKind.Winter ? 2f : piercing ? 1.5f : 1f, hypothermia,
                    kind == DrowArrowKind.Winter ? 10 : 1, piercing || kind == DrowArrowKind.Winter,
                    controller.procChainMask, kind == DrowArrowKind.Default ? DamageSource.Primary :
                    kind == DrowArrowKind.Multishot ? DamageSource.Secondary : DamageSource.Special,
                    sourceDamage, sourceTeam, victim.damageModifier, arcana) &&
                    kind == DrowArrowKind.Default && pike && owner &&
                    (owner.corePosition - health.body.corePosition).sqrMagnitude <= 144f) {
                    DrowCombat.Push(health, health.body.corePosition - owner.corePosition, 6f);
                }
                Impact(rayHit.point);
                ++hitCount;
                // A Winter arrow keeps travelling through enemies and stops on its fifth counted
                // hit; a Default arrow stops on its first.
                if (kind == DrowArrowKind.Default || kind == DrowArrowKind.Winter && hitCount >= 5) {
                    Destroy(gameObject);
                    return;
                }
            }
            // Only reached when the arrow survives the whole sweep, so partial travel is never
            // double counted.
            travelled += query;
            previous = current;
            if (travelled >= 4000f) Destroy(gameObject);
        }

        private void Impact(Vector3 point) {
            bool special = piercing || kind == DrowArrowKind.Winter;
            DrowPresentation.Spawn(arcana ? special ? DrowPresentation.ArcanaPiercingImpact : DrowPresentation.ArcanaImpact :
                special ? DrowPresentation.PiercingImpact : DrowPresentation.Impact, point, 1f,
                Util.QuaternionSafeLookRotation(transform.forward));
        }
    }
}
