/*
 * Connects to the LookingGlass plugin only when the chainloader lists it with a live instance,
 * caches its assembly and registers Drow proc data through DrowProcCatalog. Registration reruns on
 * every language change, and Shutdown detaches that handler and drops the cached assembly.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

namespace DotaHero.DrowRanger
{
    /// <summary>Small optional LookingGlass bridge. It never affects balance if absent.</summary>
    internal static class DrowLookingGlass
    {
        internal const string PluginGuid = "droppod.lookingglass";
        private static Assembly assembly;

        internal static void Init()
        {
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo plugin) || !plugin.Instance) return;
            assembly = plugin.Instance.GetType().Assembly;
            Refresh();
            Language.onCurrentLanguageChanged += Refresh;
        }

        private static void Refresh()
        {
            try
            {
                // Only the exact zh-CN language name selects Chinese text; any other language, or
                // none, uses the default.
                bool chinese = Language.currentLanguage != null && Language.currentLanguage.name == "zh-CN";
                if (!DrowProcCatalog.Register(assembly, chinese))
                    Log.Warning("LookingGlass proc table is unavailable; Drow Ranger will run without extra tooltip data.");
            }
            catch (Exception e) { Log.Warning("LookingGlass tooltip registration failed: " + e.Message); }
        }

        internal static void Shutdown()
        {
            Language.onCurrentLanguageChanged -= Refresh;
            assembly = null;
        }
    }
}
