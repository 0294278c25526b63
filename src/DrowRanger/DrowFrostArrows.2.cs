#nullable enable

using System.Collections.Generic;
using RoR2;
using RoR2.Items;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger {
    /// <summary>Per-victim Frost Arrows and Hypothermia state; each mark expires on its own timer.</summary>
    public sealed class DrowFrostArrows : MonoBehaviour {
        private CharacterBody? body;
        private CharacterBody? lastApplier;
        private float frostUntil, hypothermiaUntil;
        private float lastDamage;
        private TeamIndex lastTeam;
        private bool exploded;
        private bool hypothermiaArcana;

        private void Awake() => body = GetComponent<CharacterBody>();

        /// <summary>
        /// Buffs are cleared here rather than by buff duration, so each mark lasts exactly until
        /// its own timer.
        /// </summary>
        private void FixedUpdate() {
            if (!NetworkServer.active || !body) return;
            if (Time.time >= frostUntil &&
                body.HasBuff(DrowRangerBuffs.FrostArrows)) body.SetBuffCount(DrowRangerBuffs.FrostArrows.buffIndex, 0);
            if (Time.time >= hypothermiaUntil && body.HasBuff(DrowRangerBuffs.Hypothermia)) {
                body.SetBuffCount(DrowRangerBuffs.Hypothermia.buffIndex, 0);
            }
        }

        /// <summary>
        /// Returns the existing tracker or adds one, so a body has at most one.
        /// </summary>
        internal static DrowFrostArrows Tracker(CharacterBody body) {
            DrowFrostArrows tracker = body.GetComponent<DrowFrostArrows>();
            return tracker ? tracker : body.gameObject.AddComponent<DrowFrostArrows>();
        }

        /// <summary>Server-only application. Without an explicit flag the attacker's loadout decides
        /// between Frost Arrows and Hypothermia.</summary>
        public static void Apply(HealthComponent victim, CharacterBody attacker, bool? hypothermia = null, int count = 1) {
            if (!attacker) return;
            // An explicit flag overrides the loadout; a missing loadout counts as Frost Arrows.
            ApplySource(victim, attacker, hypothermia ?? DrowLoadout.Of(attacker)?.Hypothermia == true, count,
                attacker.damage, attacker.teamComponent.teamIndex, attacker.skinIndex == 1);
        }

        internal static void ApplySource(HealthComponent victim, CharacterBody attacker, bool hyp, int count,
            float damage, TeamIndex team, bool sourceArcana) {
            // Allies of the source team, dead victims and bodies without a team are never marked.
            if (!NetworkServer.active || !victim || !victim.alive || !victim.body ||
                !victim.body.teamComponent || victim.body.teamComponent.teamIndex == team) return;
            BuffDef buff = hyp ? DrowRangerBuffs.Hypothermia : DrowRangerBuffs.FrostArrows;
            if (ImmuneToDebuffBehavior.OverrideDebuff(buff, victim.body)) return;
            // Stacks are added to the current count and passed through the balance cap before
            // being set.
            int next = DrowBalance.Stacks(victim.body.GetBuffCount(buff) + count);
            DrowFrostArrows tracker = Tracker(victim.body);
            victim.body.SetBuffCount(buff.buffIndex, next);
            // Hypothermia stores its source so a death explosion can still be attributed after the
            // applier is gone.
            if (hyp) {
                tracker.hypothermiaUntil = Time.time + 7f;
                tracker.lastApplier = attacker;
                tracker.lastDamage = damage;
                tracker.lastTeam = team;
                tracker.hypothermiaArcana = sourceArcana;
            } else tracker.frostUntil = Time.time + 3f;
        }

        /// <summary>Queues a single Hypothermia explosion on death, counting any mark the lethal hit
        /// was about to apply.</summary>
        public static void ExplodeOnDeath(DamageReport report) {
            if (!NetworkServer.active || report is null || !report.victimBody) return;
            CharacterBody victim = report.victimBody;
            int stacks = victim.GetBuffCount(DrowRangerBuffs.Hypothermia);
            // The lethal hit's pending mark is counted here because the victim dies before it
            // would be applied.
            if (DrowCombat.Pending.TryGetValue(report.victim, out DrowCombat.PendingHit? pending) && pending.hypothermia &&
                !ImmuneToDebuffBehavior.OverrideDebuff(DrowRangerBuffs.Hypothermia, victim)) {
                stacks = DrowBalance.Stacks(stacks + pending.stacks);
            }
            if (stacks <= 0) return;
            DrowFrostArrows tracker = Tracker(victim);
            // Guards against several death reports for one body producing more than one explosion.
            if (tracker.exploded) return;
            tracker.exploded = true;
            // When the lethal hit carried Hypothermia, its own recorded source is used rather than
            // the last stored applier.
            CharacterBody? attacker = report.attackerBody ? report.attackerBody : pending?.hypothermia == true ? null : tracker.lastApplier;
            DrowExplosionQueue.Enqueue(victim.corePosition, stacks, attacker,
                attacker ? attacker.damage : pending?.hypothermia == true ? pending.sourceDamage : tracker.lastDamage,
                attacker && attacker.teamComponent ? attacker.teamComponent.teamIndex :
                pending?.hypothermia == true ? pending.sourceTeam : tracker.lastTeam,
                pending?.hypothermia == true ? pending.sourceArcana : tracker.hypothermiaArcana);
            // Clearing the stacks keeps the overlay and any later check from seeing the consumed
            // marks.
            victim.SetBuffCount(DrowRangerBuffs.Hypothermia.buffIndex, 0);
        }
    }

    /// <summary>Processes queued Hypothermia explosions on the server under a per-frame cap.</summary>
    public sealed class DrowExplosionQueue : MonoBehaviour {
        private struct Entry {
            public Vector3 point;
            public int stacks;
            public CharacterBody? owner;
            public float damage;
            public TeamIndex team;
            public bool arcana;
        }

        private static DrowExplosionQueue? instance;
        private readonly Queue<Entry> queue = new Queue<Entry>();

        internal static void Enqueue(Vector3 point, int stacks, CharacterBody? owner, float damage, TeamIndex team, bool sourceArcana) {
            // The queue object is created lazily on first use and released in OnDestroy.
            if (!instance) instance = new GameObject("DrowExplosionQueue").AddComponent<DrowExplosionQueue>();
            instance.queue.Enqueue(new Entry { point = point, stacks = stacks, owner = owner, damage = damage, team = team, arcana = sourceArcana });
        }

        private void FixedUpdate() {
            if (!NetworkServer.active) { Destroy(gameObject); return; }
            // At most 64 explosions per fixed frame; the rest wait, so a mass death spreads over
            // several frames.
            for (int budget = 0; budget < 64 && queue.Count > 0; ++budget) Explode(queue.Dequeue());
        }

        private void OnDestroy() { if (instance == this) instance = null; }

        private static void Explode(Entry entry) {
            float radius = DrowBalance.ExplosionRadius(entry.stacks);
            // Effect scale assumes an 8-unit reference radius, e.g. a 12-unit blast spawns at 1.5.
            DrowPresentation.Spawn(entry.arcana ? DrowPresentation.ArcanaExplosion : DrowPresentation.Explosion, entry.point, radius / 8f);
            HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
            foreach (Collider collider in Physics.OverlapSphere(entry.point, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                HurtBox hurt = collider.GetComponent<HurtBox>();
                HealthComponent? victim = hurt ? hurt.healthComponent : null;
                if (!victim || !victim.alive || !victim.body || !victim.body.teamComponent) continue;
                // The set stops a body with several hurtboxes from being damaged more than once by
                // one explosion.
                if (!victims.Add(victim) || victim.body.teamComponent.teamIndex == entry.team) continue;
                // Targets behind world geometry from the blast centre are skipped.
                if (Physics.Linecast(entry.point, collider.transform.position,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                DrowCombat.Hit(victim, entry.owner, entry.owner ? entry.owner.gameObject : null, collider.transform.position,
                    entry.damage * DrowBalance.ExplosionDamage(entry.stacks), false, 0f, true, 1,
                    false, default, DamageSource.NoneSpecified, entry.damage, entry.team,
                    HurtBox.DamageModifier.Normal, entry.arcana);
            }
        }
    }
}
