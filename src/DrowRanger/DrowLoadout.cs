/*
 * Holds per-body Drow state that skills, skill definitions and networking read: the Volley and
 * Winter flags, the relic slot, and a ledger of pending shots. BeginShot opens a ledger entry
 * under a cast id from NextCast. On the server, FixedUpdate expires old entries each physics tick
 * and delivers any queued Glacier refund. Of the two SkillDef subclasses, one forces a stat
 * recalculation when a relic is assigned, and the other refuses to fire while Winter, or
 * optionally Volley, is on.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger
{
    /// <summary>
    /// Runtime state shared by Drow skills.
    /// </summary>
    public sealed class DrowLoadout : MonoBehaviour
    {
        public GenericSkill relic;
        public bool Volley;
        public bool Winter;
        public float AttackPlaybackRate, VolleyPlaybackRate = 1f;
        private CharacterBody body;
        private uint nextCast;
        /// <summary>
        /// Keyed by cast id; DrowNetwork.Receive submits server-side shots here with
        /// DrowNetwork.Execute as the callback.
        /// </summary>
        internal readonly DrowShotLedger<DrowNetwork.Shot> shots = new DrowShotLedger<DrowNetwork.Shot>();
        internal bool refundGlacier;
        public uint NextCast()
        {
            // Skips zero on wraparound: after uint.MaxValue the increment gives 0, a second
            // increment gives 1, so returned ids are never 0.
            if (++nextCast == 0) ++nextCast;
            return nextCast;
        }
        public void BeginShot(uint id, DrowArrowKind kind, float duration)
        {
            shots.Begin(id, (int)kind, kind == DrowArrowKind.Multishot ? 3 : 1,
                Time.time, duration, DrowNetwork.Execute);
        }
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            shots.Expire(Time.time);
            // Cleared before the refund call so one request yields one stock.
            if (refundGlacier)
            {
                refundGlacier = false;
                DrowNetwork.RefundGlacier(body);
            }
        }
        private void Awake() { body = GetComponent<CharacterBody>(); }
        public DrowRelic Relic
        {
            get
            {
                // Falls back to Pike when the slot is missing or holds any other skill def.
                return relic && relic.skillDef == DrowRangerSkills.Butterfly ? DrowRelic.Butterfly :
                    relic && relic.skillDef == DrowRangerSkills.Daedalus ? DrowRelic.Daedalus : DrowRelic.Pike;
            }
        }
        public bool Hypothermia
        {
            get
            {
                return body && body.skillLocator && body.skillLocator.primary.skillDef == DrowRangerSkills.Hypothermia;
            }
        }
        public bool Marksmanship
        {
            get
            {
                return body && body.skillLocator && body.skillLocator.special.skillDef == DrowRangerSkills.Marksmanship;
            }
        }
        public void SetVolley(bool active) { Volley = active; if (body) body.MarkAllStatsDirty(); }
        public void SetWinter(bool active) { Winter = active; if (body) body.MarkAllStatsDirty(); }
        public static DrowLoadout Of(CharacterBody body)
        {
            return body ? body.GetComponent<DrowLoadout>() : null;
        }
    }

    /// <summary>Marks the body's stats dirty when a relic is assigned.</summary>
    public sealed class DrowRelicSkillDef : RoR2.Skills.SkillDef
    {
        public override RoR2.Skills.SkillDef.BaseSkillInstanceData OnAssigned(GenericSkill slot)
        {
            slot.GetComponent<CharacterBody>()?.MarkAllStatsDirty();
            return base.OnAssigned(slot);
        }
    }

    /// <summary>Blocks execution while Winter is active, and optionally while Volley is active.</summary>
    public sealed class DrowCombatSkillDef : RoR2.Skills.SkillDef
    {
        public bool blockDuringVolley;
        public override bool CanExecute(GenericSkill slot)
        {
            var loadout = slot.GetComponent<DrowLoadout>();
            // Without a DrowLoadout only the base check applies; Winter always blocks, while
            // Volley blocks only when blockDuringVolley is set, so Volley on with the flag off
            // still allows execution.
            return (!loadout || !loadout.Winter && (!blockDuringVolley || !loadout.Volley)) && base.CanExecute(slot);
        }
    }
}
