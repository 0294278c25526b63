/*
 * Runs a server-side gust that sweeps forward from the caster, pushing, stunning and frosting
 * enemies. Fire creates a standalone object holding the owner, the start point, the direction and
 * a range of at least 1, and spawns the skin-specific visual scaled to that range. Each fixed step
 * advances the wave's travel and checks a box covering only the distance gained since the last
 * step, so consecutive boxes tile the path. The affected set ensures each health component is hit
 * once even across steps and colliders. The object destroys itself after the gust duration, or at
 * once if the owner is gone or the server is inactive.
 */
#nullable enable

using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger {
    /// <summary>Server-owned gust that sweeps a growing box every fixed frame, pushing, stunning and
    /// marking each enemy in line of sight once.</summary>
    public sealed class DrowGustWave : MonoBehaviour {
        private readonly HashSet<HealthComponent> affected = new HashSet<HealthComponent>();
        private CharacterBody? owner;
        private Vector3 origin, direction;
        private float age, previous, range;

        internal static void Fire(CharacterBody owner, Vector3 direction) {
            if (!NetworkServer.active) return;
            DrowGustWave wave = new GameObject("DrowGustServerSweep").AddComponent<DrowGustWave>();
            wave.owner = owner;
            wave.origin = owner.corePosition;
            wave.direction = DrowGustGeometry.Direction(direction);
            // A configured radius of 0 or less becomes 1.
            wave.range = Mathf.Max(1f, DrowRangerConfig.GustRadius.Value);
            // Skin index 1 picks the Arcana visual; the effect is scaled by range over the default
            // range, so a range equal to the default gives scale 1.
            DrowPresentation.Spawn(owner.skinIndex == 1 ? DrowPresentation.ArcanaGust : DrowPresentation.Gust, wave.origin,
                wave.range / DrowGustGeometry.DefaultRange, Util.QuaternionSafeLookRotation(wave.direction));
        }

        private void FixedUpdate() {
            if (!NetworkServer.active || !owner) { Destroy(gameObject); return; }
            age += Time.fixedDeltaTime;
            float next = DrowGustGeometry.Travel(age, range);
            // The box is centred halfway between the old and new front, e.g. previous 4 and next
            // 10 places it 7 units along the direction.
            Vector3 center = origin + direction * ((next + previous) * 0.5f);
            foreach (Collider collider in Physics.OverlapBox(center, DrowGustGeometry.HalfExtents(range, previous, next), Util.QuaternionSafeLookRotation(direction), LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                HurtBox hurt = collider.GetComponent<HurtBox>();
                HealthComponent? victim = hurt ? hurt.healthComponent : null;
                // Skips the owner, allies, dead or already affected targets, and anything with
                // world geometry on the line from the gust's origin to the hurt box.
                if (!victim || !victim.alive || !victim.body || !victim.body.teamComponent || victim.body == owner ||
                    victim.body.teamComponent.teamIndex == owner!.teamComponent.teamIndex || affected.Contains(victim) ||
                    Physics.Linecast(origin, hurt!.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // Recorded before any effect, so other colliders of the same body later in this
                // loop or step are ignored.
                affected.Add(victim);
                DrowCombat.Push(victim, direction, 7f);
                // Bosses are pushed and frosted but never stunned.
                if (!victim.body.isBoss) {
                    SetStateOnHurt state = victim.GetComponent<SetStateOnHurt>();
                    if (state && state.canBeStunned) state.SetStun(0.5f);
                }
                // Each affected enemy gets 3 Frost Arrows stacks with no source object.
                DrowFrostArrows.Apply(victim, owner!, null, 3);
            }
            // The next step's box starts where this one ended.
            previous = next;
            if (age >= DrowGustGeometry.Duration) Destroy(gameObject);
        }
    }
}
