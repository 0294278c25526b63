// Stand-in for R2API's RecalculateStatsAPI (stat hooks merged into the game's RecalculateStats) and
// DamageAPI (modded damage types reserved and carried on a DamageInfo).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs : StatModifierArgs { }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        static StatHookEventHandler handlers;
        static bool hooked;

        public static event StatHookEventHandler GetStatCoefficients
        {
            add
            {
                if (!hooked) { hooked = true; CharacterBody.onRecalculateStatsModifiers += Collect; }
                handlers += value;
            }
            remove => handlers -= value;
        }

        // Each handler adds to one args object; its sums and products join the game's shared one.
        static void Collect(CharacterBody body, StatModifierArgs shared)
        {
            if (handlers == null) return;
            var a = new StatHookEventArgs();
            foreach (StatHookEventHandler h in handlers.GetInvocationList())
            {
                try { h(body, a); }
                catch (Exception e) { Debug.LogError("RecalculateStatsAPI: " + h.Method.DeclaringType + "." + h.Method.Name + " failed: " + e); }
            }
            shared.baseHealthAdd += a.baseHealthAdd; shared.healthMultAdd += a.healthMultAdd;
            shared.baseDamageAdd += a.baseDamageAdd; shared.damageMultAdd += a.damageMultAdd;
            shared.baseMoveSpeedAdd += a.baseMoveSpeedAdd; shared.moveSpeedMultAdd += a.moveSpeedMultAdd;
            shared.moveSpeedReductionMultAdd += a.moveSpeedReductionMultAdd; shared.moveSpeedTotalMult *= a.moveSpeedTotalMult;
            shared.baseAttackSpeedAdd += a.baseAttackSpeedAdd; shared.attackSpeedMultAdd += a.attackSpeedMultAdd;
            shared.attackSpeedTotalMult *= a.attackSpeedTotalMult;
            shared.critAdd += a.critAdd; shared.critDamageMultAdd += a.critDamageMultAdd; shared.armorAdd += a.armorAdd;
        }
    }

    public static class DamageAPI
    {
        public enum ModdedDamageType { }

        static int reserved;
        static readonly ConditionalWeakTable<DamageInfo, HashSet<ModdedDamageType>> types = new ConditionalWeakTable<DamageInfo, HashSet<ModdedDamageType>>();

        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)(System.Threading.Interlocked.Increment(ref reserved) - 1);

        static void Check(ModdedDamageType t)
        {
            if ((int)t < 0 || (int)t >= reserved) throw new ArgumentOutOfRangeException(nameof(t), "Modded damage type " + (int)t + " was not reserved");
        }

        public static void AddModdedDamageType(this DamageInfo info, ModdedDamageType t)
        {
            Check(t);
            lock (types) types.GetOrCreateValue(info).Add(t);
        }

        public static bool HasModdedDamageType(this DamageInfo info, ModdedDamageType t)
        {
            Check(t);
            lock (types) return info != null && types.TryGetValue(info, out var set) && set.Contains(t);
        }
    }
}
