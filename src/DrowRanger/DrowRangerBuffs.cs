/*
 * Creates and registers the five Drow buffs, each with an icon loaded from the bundle.
 */
using System;
using RoR2;
using UnityEngine;

namespace DotaHero.DrowRanger;

internal static class DrowRangerBuffs
{
    public static BuffDef FrostArrows, Hypothermia, Gust, Marksmanship, SteadyAim;

    public static void Init()
    {
        FrostArrows = DotaHero.Modules.Content.CreateAndAddBuff("bdDrowFrostArrows", Icon("buffFrost"), Color.white, true, true);
        Hypothermia = DotaHero.Modules.Content.CreateAndAddBuff("bdDrowHypothermia", Icon("buffHypothermia"), Color.white, true, true);
        Gust = DotaHero.Modules.Content.CreateAndAddBuff("bdDrowGust", Icon("buffGust"), Color.white, false, false);
        Marksmanship = DotaHero.Modules.Content.CreateAndAddBuff("bdDrowMarksmanship", Icon("buffMarksmanship"), Color.white, false, false);
        // Steady Aim reuses the Marksmanship icon, and its visibility is set explicitly after
        // creation.
        SteadyAim = DotaHero.Modules.Content.CreateAndAddBuff("bdDrowSteadyAim", Icon("buffMarksmanship"), Color.white, false, false);
        SteadyAim.isHidden = false;
    }

    /// <summary>
    /// The name is lowercased before lookup. A missing icon throws, which aborts Init partway, so
    /// buffs created earlier stay registered and later ones do not.
    /// </summary>
    static Sprite Icon(string name) =>
        DrowRangerAssets.LoadSprite(name.ToLowerInvariant()) ?? throw new InvalidOperationException("Missing Dota buff icon: " + name);
}
