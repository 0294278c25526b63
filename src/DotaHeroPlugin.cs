/*
 * Plugin entry point. Awake stores the instance in a static field, initializes logging, opens its
 * own config file and loads an asset bundle. It then runs the hero's module initializers in a
 * fixed sequence and creates the content pack last. OnDestroy shuts down the LookingGlass
 * integration.
 */
using BepInEx;
using BepInEx.Configuration;
using DotaHero.DrowRanger;
using DotaHero.Modules;
using R2API.Utils;
using System.IO;
using UnityEngine;

namespace DotaHero
{
    // Loads the asset bundle, initializes the hero's modules and registers
    // the content pack.
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class DotaHeroPlugin : BaseUnityPlugin
    {
        public const string MODUID = "local.dotahero";
        public const string MODNAME = "Drow Ranger";
        public const string MODVERSION = "0.4.0";
        public const string DEVELOPER_PREFIX = "DOTAHERO";

        public static DotaHeroPlugin instance;
        public static AssetBundle bundle;
        public ConfigFile ModConfig { get; private set; }

        private void Awake()
        {
            instance = this;
            Log.Init(Logger);
            // The config lives in a separate DrowRanger.cfg under the game's config folder, not in
            // the plugin's default config, and the true argument saves it as soon as it is
            // created.
            ModConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, "DrowRanger.cfg"), true, Info.Metadata);
            // The bundle is read from an AssetBundles folder next to the plugin assembly.
            string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location), "AssetBundles", "dotahero");
            bundle = AssetBundle.LoadFromFile(bundlePath);
            // Unity's bool conversion treats a failed load as false; returning here skips every
            // module initializer and the content pack.
            if (!bundle)
            {
                Log.Error("Could not load asset bundle at " + bundlePath);
                return;
            }

            DrowRangerConfig.Init();
            DrowRangerBuffs.Init();
            DrowRangerTokens.Init();
            DrowLookingGlass.Init();
            DrowRangerHooks.Init();
            DrowNetwork.Init();
            DrowRangerFixups.Init();
            new ContentPacks().Initialize();
            Log.Info(MODNAME + " " + MODVERSION + " loaded.");
        }

        private void OnDestroy()
        {
            DrowLookingGlass.Shutdown();
        }
    }

}
