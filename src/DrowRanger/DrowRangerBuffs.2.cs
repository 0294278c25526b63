using RoR2;
using UnityEngine;
using System;
using System.Reflection;
using RoR2.HudOverlay;
using RoR2.UI;
using MonoMod.Cil;
using Mono.Cecil.Cil;

namespace DotaHero.DrowRanger
{
    /// <summary>
    /// Buff defs must be created before stats hooks or projectiles look them up.
    /// </summary>
    internal static class DrowRangerBuffs
    {
        public static BuffDef FrostArrows, Hypothermia, Gust, Marksmanship, SteadyAim;

        public static void Init()
        {
            FrostArrows  = DotaHero.Modules.Content.CreateAndAddBuff("bdDrowFrostArrows",
                Icon("buffFrost"), Color.white, true, true);
            Hypothermia  = DotaHero.Modules.Content.CreateAndAddBuff("bdDrowHypothermia",
                Icon("buffHypothermia"), Color.white, true, true);
            Gust         = DotaHero.Modules.Content.CreateAndAddBuff("bdDrowGust",
                Icon("buffGust"), Color.white, false, false);
            Marksmanship = DotaHero.Modules.Content.CreateAndAddBuff("bdDrowMarksmanship",
                Icon("buffMarksmanship"), Color.white, false, false);
            SteadyAim = DotaHero.Modules.Content.CreateAndAddBuff("bdDrowSteadyAim",
                Icon("buffMarksmanship"), Color.white, false, false);
            // Written after creation so this buff shows on the HUD whatever flag the create helper
            // set.
            SteadyAim.isHidden = false;
        }

        /// <summary>
        /// A missing icon throws instead of returning null, so a broken bundle stops startup here.
        /// </summary>
        static Sprite Icon(string name)
        {
            // Icon names are lowercased because bundle asset paths are stored in lowercase.
            var sprite = DrowRangerAssets.LoadSprite(name.ToLowerInvariant());
            if (sprite) return sprite;
            throw new InvalidOperationException("Missing Dota buff icon: " + name);
        }
    }
}
