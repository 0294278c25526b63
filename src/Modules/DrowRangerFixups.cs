using RoR2.ContentManagement;
using UnityEngine;

namespace DotaHero.Modules
{
    internal static partial class DrowRangerFixups
    {
        /// <summary>
        /// Each call adds another handler, so call it only once.
        /// </summary>
        public static void Init()
        {
            ContentManager.onContentPacksAssigned += OnContentPacksAssigned;
        }

        private static string Describe(GameObject go) => go ? go.name : "null";
    }
}
