/*
 * Hooks ContentManager.onContentPacksAssigned and, once packs are assigned, logs the body and
 * display of the first survivor in the pack matching DotaHeroPlugin.MODUID. It warns if no such
 * survivor exists. Init must run before assignment for the handler to fire.
 */
using HG;
using RoR2.ContentManagement;
using UnityEngine;

namespace DotaHero.Modules
{
    internal static partial class DrowRangerFixups
    {
        public static void Init()
        {
            ContentManager.onContentPacksAssigned += OnContentPacksAssigned;
        }

        /// <summary>
        /// Logs the body and display that the game received for this plug-in's survivor.
        /// </summary>
        private static void OnContentPacksAssigned(ReadOnlyArray<ReadOnlyContentPack> packs)
        {
            foreach (var pack in packs)
            {
                if (pack.identifier != DotaHeroPlugin.MODUID) continue;
                foreach (var survivor in pack.survivorDefs)
                {
                    Log.Info("survivor assigned: body=" + Describe(survivor.bodyPrefab) + ", display=" + Describe(survivor.displayPrefab));
                    // Returns after the first survivor, so only one is logged. The warning is
                    // reached only when no matching pack holds any survivor.
                    return;
                }
            }
            Log.Warning("Drow Ranger survivor is absent from the assigned content packs.");
        }

        /// <summary>
        /// Unity's bool conversion also treats destroyed objects as null, so those print "null"
        /// too.
        /// </summary>
        private static string Describe(GameObject go) => go ? go.name : "null";
    }
}
