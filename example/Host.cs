// The host's part: lays out a game folder, loads the plug-ins as the loader does and runs the
// game's content loading. The plug-in itself is reached only through the loader and the game.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

public static class Host
{
    public const string PluginGuid = "local.dotahero";

    public static void Start(string gameDir, bool withBundle = true)
    {
        string app = System.AppContext.BaseDirectory;
        string plugins = Path.Combine(gameDir, "BepInEx", "plugins", "DotaHero");
        Directory.CreateDirectory(plugins);
        Paths.BepInExRootPath = Path.Combine(gameDir, "BepInEx");
        Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
        Paths.PluginPath = Path.Combine(gameDir, "BepInEx", "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.Copy(Path.Combine(app, "DotaHero.dll"), Path.Combine(plugins, "DotaHero.dll"), true);
        string bundle = Path.Combine(plugins, "AssetBundles", "dotahero");
        if (File.Exists(bundle)) File.Delete(bundle);
        if (withBundle)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(bundle));
            File.Copy(Path.Combine(app, "AssetBundles", "dotahero"), bundle);
        }

        NetworkServer.active = true;
        GameAssets.Register();
        new GameObject("Console").AddComponent<RoR2.Console>();
        Chainloader.LoadPlugins(new[] { Path.Combine(app, "R2API.dll"), Path.Combine(app, "LookingGlass.dll"), Path.Combine(plugins, "DotaHero.dll") });
        ContentManager.LoadContent();
    }

    public static ReadOnlyContentPack Pack => ContentManager.allLoadedContentPacks.FirstOrDefault(p => p.identifier == PluginGuid);

    public static SurvivorDef Survivor => ContentManager.allLoadedContentPacks.Where(p => p.identifier == PluginGuid).SelectMany(p => p.survivorDefs).FirstOrDefault();

    public static IEnumerable<string> Describe()
    {
        var survivor = Survivor;
        if (survivor == null) { yield return "no survivor registered"; yield break; }
        var body = survivor.bodyPrefab.GetComponent<CharacterBody>();
        yield return "name: " + Language.GetString(survivor.displayNameToken);
        yield return "subtitle: " + Language.GetString(body.subtitleNameToken);
        yield return "description: " + Language.GetString(survivor.descriptionToken);
        yield return "body: " + survivor.bodyPrefab.name + ", display: " + survivor.displayPrefab.name;
        foreach (var skill in survivor.bodyPrefab.GetComponents<RoR2.GenericSkill>())
            yield return "skill family " + skill.skillFamily.name + ": "
                + string.Join(", ", skill.skillFamily.variants.Select(v => Language.GetString(v.skillDef.skillNameToken)));
        yield return $"projectiles: {Pack.projectilePrefabs.Count()}, buffs: {Pack.buffDefs.Count()}, effects: {Pack.effectDefs.Count()}";
        foreach (var file in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
            yield return "config: " + file;
    }
}
