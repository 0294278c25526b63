using MonoMod.Cil;
using Mono.Cecil.Cil;
using R2API;
using RoR2;
using System;
using UnityEngine;

namespace DotaHero.DrowRanger;

/// <summary>
/// Installs Drow's combat hooks: stat changes from buffs and loadout, a server-side death handler
/// for frost explosions, and an IL patch on damage processing. The patch throws if it cannot find
/// any of its three target instructions, so a game change fails at startup instead of silently
/// skipping the change.
/// </summary>
internal static class DrowRangerHooks
{
    public static void Init()
    {
        _ = DrowCombat.IgnorePositiveArmor;
        RecalculateStatsAPI.GetStatCoefficients += Stats;
        GlobalEventManager.onCharacterDeathServer += DrowFrostArrows.ExplodeOnDeath;
        IL.RoR2.HealthComponent.TakeDamageProcess += PatchDamage;
    }

    static bool Butterfly(HealthComponent health) =>
        health && DrowLoadout.Of(health.body)?.Relic == DrowRelic.Butterfly;

    static void PatchDamage(ILContext il)
    {
        var c = new ILCursor(il);
        // Right after the bear field is read, its count is replaced with 1 when it is positive or
        // the victim holds the Butterfly relic, and with 0 otherwise. A Butterfly holder with no
        // stacks therefore counts as having one.
        if (!c.TryGotoNext(MoveType.After, i => i.OpCode == OpCodes.Ldfld && i.Operand is Mono.Cecil.FieldReference f && f.Name == "bear"))
            throw new InvalidOperationException("Drow: native bear gate not found");
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate<Func<int, HealthComponent, int>>((count, h) => count > 0 || Butterfly(h) ? 1 : 0);

        // The cursor keeps moving forward from the gate, so this looks for the conversion call
        // that follows it. For Butterfly holders the value passed in is raised by a constant.
        if (!c.TryGotoNext(MoveType.Before, i => i.MatchCall(typeof(RoR2.Util), "ConvertAmplificationPercentageIntoReductionPercentage")))
            throw new InvalidOperationException("Drow: native bear probability not found");
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate<Func<float, HealthComponent, float>>((amplification, h) => amplification + (Butterfly(h) ? 42.857143f : 0f));

        // The cursor is reset to the start because the armor step is not guaranteed to come after
        // the bear code.
        c.Index = 0;
        if (!c.TryGotoNext(MoveType.After, i => i.MatchLdfld<HealthComponent>("adaptiveArmorValue"), i => i.OpCode == OpCodes.Add))
            throw new InvalidOperationException("Drow: armor calculation not found");
        c.Emit(OpCodes.Ldarg_1);
        // For damage tagged IgnorePositiveArmor, positive armor is treated as zero while negative
        // armor is kept. For example, 40 becomes 0, and -20 stays -20.
        c.EmitDelegate<Func<float, DamageInfo, float>>((armor, info) =>
            R2API.DamageAPI.HasModdedDamageType(info, DrowCombat.IgnorePositiveArmor) ? Mathf.Min(0f, armor) : armor);
        Log.Info("Native bear combined roll and positive-only armor patch installed.");
    }

    static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
    {
        if (!body) return;
        int frost = body.GetBuffCount(DrowRangerBuffs.FrostArrows);
        // Frost stacks scale the total movement multiplier. Gust instead adds 0.5 to the additive
        // term.
        if (frost > 0) args.moveSpeedTotalMult *= DrowBalance.FrostMultiplier(frost);
        if (body.HasBuff(DrowRangerBuffs.Gust)) args.moveSpeedMultAdd += .5f;

        var loadout = DrowLoadout.Of(body);
        if (!loadout) return;
        if (loadout.Relic == DrowRelic.Butterfly) args.attackSpeedTotalMult *= 1.2f;
        if (loadout.Relic == DrowRelic.Daedalus) { args.critAdd += 30f; args.critDamageMultAdd += .25f; }
        // These total multipliers stack: with both Volley and Winter active, speed is multiplied
        // by 0.65 × 0.7 = 0.455.
        if (loadout.Volley) args.moveSpeedTotalMult *= .65f;
        if (loadout.Winter) args.moveSpeedTotalMult *= .7f;
    }
}
