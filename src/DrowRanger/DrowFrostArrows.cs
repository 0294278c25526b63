/*
 * Tracks the frost debuffs Drow's attacks put on victims and turns Hypothermia stacks into an area
 * burst when the victim dies. ApplySource adds stacks of FrostArrows or Hypothermia on the server
 * and stamps an expiry on a per-body DrowFrostArrows tracker, whose FixedUpdate clears the buff
 * once that time passes. For Hypothermia the tracker also keeps the last applier's damage, team
 * and skin, so ExplodeOnDeath can attribute a burst when the death report has no attacker.
 * ExplodeOnDeath hands the burst to DrowExplosionQueue, a lazily created singleton that resolves
 * queued bursts in later physics steps.
 */
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Items;
using RoR2.Networking;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger {
    public sealed class DrowFrostArrows : MonoBehaviour {
        private CharacterBody body, lastApplier;
        private float frostUntil, hypothermiaUntil, lastDamage;
        private TeamIndex lastTeam;
        /// <summary>
        /// exploded limits each victim body to one burst even if its death is reported more than
        /// once.
        /// </summary>
        private bool exploded, hypothermiaArcana;

        private void Awake() { body = GetComponent<CharacterBody>(); }
        private void FixedUpdate() {
            if (!NetworkServer.active || !body) return;
            // Expiry clears all stacks at once; each new application pushes the deadline out
            // instead.
            if (Time.time >= frostUntil && body.HasBuff(DrowRangerBuffs.FrostArrows)) body.SetBuffCount(DrowRangerBuffs.FrostArrows.buffIndex, 0);
            if (Time.time >= hypothermiaUntil && body.HasBuff(DrowRangerBuffs.Hypothermia)) body.SetBuffCount(DrowRangerBuffs.Hypothermia.buffIndex, 0);
        }

        internal static DrowFrostArrows Tracker(CharacterBody body) {
            DrowFrostArrows tracker = body.GetComponent<DrowFrostArrows>();
            // Adds the tracker on first use, so every body that has received a frost debuff
            // through ApplySource carries one.
            return tracker ? tracker : body.gameObject.AddComponent<DrowFrostArrows>();
        }

        public static void Apply(HealthComponent victim, CharacterBody attacker, bool? hypothermia = null, int count = 1) {
            if (!attacker) return;
            // An explicit hypothermia argument wins; otherwise the attacker's loadout decides, and
            // a missing loadout means false.
            ApplySource(victim, attacker, hypothermia ?? DrowLoadout.Of(attacker)?.Hypothermia == true, count, attacker.damage, attacker.teamComponent.teamIndex, attacker.skinIndex == 1u);
        }

        internal static void ApplySource(HealthComponent victim, CharacterBody attacker, bool hypothermia, int count, float damage, TeamIndex team, bool sourceArcana) {
            if (!NetworkServer.active || !victim || !victim.alive || !victim.body || !victim.body.teamComponent || victim.body.teamComponent.teamIndex == team)
                return;
            BuffDef buff = hypothermia ? DrowRangerBuffs.Hypothermia : DrowRangerBuffs.FrostArrows;
            // When debuff immunity overrides the buff, nothing is added or tracked.
            if (ImmuneToDebuffBehavior.OverrideDebuff(buff, victim.body)) return;
            DrowFrostArrows tracker = Tracker(victim.body);
            // New stacks are added to the current count and passed through DrowBalance.Stacks
            // before being written back.
            victim.body.SetBuffCount(buff.buffIndex, DrowBalance.Stacks(victim.body.GetBuffCount(buff) + count));
            // Hypothermia lasts 7 s and FrostArrows 3 s from the latest application; only
            // Hypothermia stores source data, which ExplodeOnDeath falls back on.
            if (hypothermia) { tracker.hypothermiaUntil = Time.time + 7f; tracker.lastApplier = attacker; tracker.lastDamage = damage; tracker.lastTeam = team; tracker.hypothermiaArcana = sourceArcana; }
            else tracker.frostUntil = Time.time + 3f;
        }

        public static void ExplodeOnDeath(DamageReport report) {
            if (!NetworkServer.active || report == null || !report.victimBody) return;
            CharacterBody victim = report.victimBody;
            int stacks = victim.GetBuffCount(DrowRangerBuffs.Hypothermia);
            DrowCombat.PendingHit pending;
            // A pending Hypothermia hit recorded by DrowCombat for this victim adds its stacks to
            // those on the body, unless immunity would have blocked them.
            if (DrowCombat.Pending.TryGetValue(report.victim, out pending) && pending.hypothermia &&
                !ImmuneToDebuffBehavior.OverrideDebuff(DrowRangerBuffs.Hypothermia, victim)) stacks = DrowBalance.Stacks(stacks + pending.stacks);
            if (stacks <= 0) return;
            DrowFrostArrows tracker = Tracker(victim);
            if (tracker.exploded) return;
            tracker.exploded = true;
            // Attribution order: the report's attacker; else no owner when a pending Hypothermia
            // hit exists, whose stored damage, team and skin are used; else the tracker's last
            // applier.
            CharacterBody owner = report.attackerBody ? report.attackerBody
                : pending != null && pending.hypothermia ? null : tracker.lastApplier;
            DrowExplosionQueue.Enqueue(victim.corePosition, stacks, owner,
                owner ? owner.damage : pending != null && pending.hypothermia ? pending.sourceDamage : tracker.lastDamage,
                owner && owner.teamComponent ? owner.teamComponent.teamIndex
                    : pending != null && pending.hypothermia ? pending.sourceTeam : tracker.lastTeam,
                pending != null && pending.hypothermia ? pending.sourceArcana : tracker.hypothermiaArcana);
            // Stacks are cleared after queuing.
            victim.SetBuffCount(DrowRangerBuffs.Hypothermia.buffIndex, 0);
        }
    }

    /// <summary>Server queue for area bursts, resolved in FIFO order, at most 64 per tick.</summary>
    public sealed class DrowExplosionQueue : MonoBehaviour {
        /// <summary>
        /// Created by Enqueue on demand and cleared in OnDestroy, so a destroyed queue is rebuilt
        /// on next use.
        /// </summary>
        private static DrowExplosionQueue instance;
        private struct Entry { public Vector3 point; public int stacks; public CharacterBody owner; public float damage; public TeamIndex team; public bool arcana; }
        private readonly Queue<Entry> queue = new Queue<Entry>();
        internal static void Enqueue(Vector3 point, int stacks, CharacterBody owner, float damage, TeamIndex team, bool sourceArcana) {
            if (!instance) instance = new GameObject("DrowExplosionQueue").AddComponent<DrowExplosionQueue>();
            instance.queue.Enqueue(new Entry { point = point, stacks = stacks, owner = owner, damage = damage, team = team, arcana = sourceArcana });
        }

        private void FixedUpdate() {
            // Off the server the queue destroys itself, dropping any pending entries.
            if (!NetworkServer.active) { Destroy(gameObject); return; }
            // At most 64 bursts per step; with 100 queued, 64 resolve now and 36 on the next step.
            for (int i = 0; i < 64 && queue.Count > 0; ++i) Explode(queue.Dequeue());
        }
        private void OnDestroy() { if (instance == this) instance = null; }

        private static void Explode(Entry e) {
            float radius = DrowBalance.ExplosionRadius(e.stacks);
            DrowPresentation.Spawn(e.arcana ? DrowPresentation.ArcanaExplosion : DrowPresentation.Explosion, e.point, radius / 8f);
            HashSet<HealthComponent> hits = new HashSet<HealthComponent>();
            // Trigger colliders are included; the hits set keeps a victim with several hurtboxes
            // from being damaged more than once.
            foreach (Collider collider in Physics.OverlapSphere(e.point, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || !health.alive || !health.body || !hits.Add(health) || !health.body.teamComponent || health.body.teamComponent.teamIndex == e.team) continue;
                // World geometry between the burst centre and the hurtbox shields that target.
                if (Physics.Linecast(e.point, hurtBox.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // Damage is the stored base damage times a stack-dependent multiplier, never
                // crits, and passes the stored team and skin through.
                DrowCombat.Hit(health, e.owner, e.owner ? e.owner.gameObject : null, hurtBox.transform.position, e.damage * DrowBalance.ExplosionDamage(e.stacks),
                    false, DrowBalance.ExplosionProc, true, 1, false, default(ProcChainMask), DamageSource.NoneSpecified,
                    e.damage, e.team, HurtBox.DamageModifier.Normal, e.arcana);
            }
        }
    }
}
