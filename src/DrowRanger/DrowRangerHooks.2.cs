using RoR2;
using UnityEngine;
using System;
using R2API;
using MonoMod.Cil;
using Mono.Cecil.Cil;

namespace DotaHero.DrowRanger
{
    internal static class DrowRangerHooks
    {
        public static void Init()
        {
            // Reference activates the modded damage type's static constructor.
            _ = DrowCombat.IgnorePositiveArmor;
            RecalculateStatsAPI.GetStatCoefficients += Stats;
            GlobalEventManager.onCharacterDeathServer += DrowFrostArrows.ExplodeOnDeath;
            IL.RoR2.HealthComponent.TakeDamageProcess += PatchDamage;
        }

        static bool Butterfly(HealthComponent health)
            => health && DrowLoadout.Of(health.body)?.Relic == DrowRelic.Butterfly;

        /// <summary>
        /// Each patch throws when its anchor is missing, so a changed game method fails loudly
        /// instead of being patched wrong.
        /// </summary>
        static void PatchDamage(ILContext il)
        {
            var c = new ILCursor(il);
            if (!c.TryGotoNext(MoveType.After, i => i.OpCode == OpCodes.Ldfld && i.Operand is Mono.Cecil.FieldReference field && field.Name == "bear"))
                throw new InvalidOperationException("Drow: native bear gate not found");
            c.Emit(OpCodes.Ldarg_0);
            // Makes the bear-count gate read 1 for a Butterfly wearer, so the block roll runs even
            // with no bear item held.
            c.EmitDelegate<Func<int, HealthComponent, int>>((count, h) => count <= 0 && !DrowRangerHooks.Butterfly(h) ? 0 : 1);
            if (!c.TryGotoNext(MoveType.Before, i => i.MatchCall(typeof(Util), "ConvertAmplificationPercentageIntoReductionPercentage")))
                throw new InvalidOperationException("Drow: native bear probability not found");
            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate<Func<float, HealthComponent, float>>((amplification, h) =>
                amplification + (DrowRangerHooks.Butterfly(h) ? 42.857143f : 0f));
            // The armor instruction comes earlier in the method, so the search starts again from
            // the top.
            c.Index = 0;
            if (!c.TryGotoNext(MoveType.After, i => i.MatchLdfld<HealthComponent>("adaptiveArmorValue"),
                               i => i.OpCode == OpCodes.Add))
                throw new InvalidOperationException("Drow: armor calculation not found");
            c.Emit(OpCodes.Ldarg_1);
            // With the modded type, positive armor becomes 0 while negative armor is kept: 50
            // gives 0, -20 stays -20.
            c.EmitDelegate<Func<float, DamageInfo, float>>((armor, info) =>
                DamageAPI.HasModdedDamageType(info, DrowCombat.IgnorePositiveArmor)
                ? Mathf.Min(0f, armor)
                : armor);
            Log.Info("[DesignV05] Native bear combined roll and positive-only armor patch installed.");
        }

        static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!body) return;
            int frost = body.GetBuffCount(DrowRangerBuffs.FrostArrows);
            // A total multiplier, so it stacks multiplicatively with the Volley and Winter slows
            // below.
            if (frost > 0) args.moveSpeedTotalMult *= DrowBalance.FrostMultiplier(frost);
            if (body.HasBuff(DrowRangerBuffs.Gust)) args.moveSpeedMultAdd += 0.5f;
            var loadout = DrowLoadout.Of(body);
            // Buff effects above apply to any body; relic and stance effects apply only to bodies
            // with the loadout component.
            if (!loadout) return;
            if (loadout.Relic == DrowRelic.Butterfly) args.attackSpeedTotalMult *= 1.2f;
            if (loadout.Relic == DrowRelic.Daedalus)
            {
                args.critAdd += 30f;
                args.critDamageMultAdd += 0.25f;
            }
            if (loadout.Volley) args.moveSpeedTotalMult *= 0.65f;
            if (loadout.Winter) args.moveSpeedTotalMult *= 0.7f;
        }
    }
}
