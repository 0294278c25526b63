// The host's part: lays out a game folder, loads the plug-ins as the loader does and runs the
// game's content loading. The plug-in itself is reached only through the loader and the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

/// <summary>
/// Static state for the whole example. Start has to run first, because Pack, Survivor and the
/// config path all depend on what it loads and sets. Program's commands then change the run fields
/// below, and every Host method that advances time does it through Wait.
/// </summary>
public static class Host
{
    /// <summary>
    /// Pack and Survivor find the plug-in's content pack by this identifier.
    /// </summary>
    public const string PluginGuid = "local.dotahero";

    public static void Start(string gameDir, bool withBundle = true, bool withLookingGlass = true)
    {
        // The build output folder. The plug-in DLL, the asset bundle, LookingGlass and R2API all
        // come from here.
        string app = System.AppContext.BaseDirectory;
        string plugins = Path.Combine(gameDir, "BepInEx", "plugins", "DotaHero");
        Directory.CreateDirectory(plugins);
        // These paths are set before LoadPlugins. Start then scans PluginPath for DLLs, and
        // Describe lists the .cfg files under ConfigPath.
        Paths.BepInExRootPath = Path.Combine(gameDir, "BepInEx");
        Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
        Paths.PluginPath = Path.Combine(gameDir, "BepInEx", "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        // Overwrite is on, so a second run replaces the copy left by the first.
        File.Copy(Path.Combine(app, "DotaHero.dll"), Path.Combine(plugins, "DotaHero.dll"), true);
        // A file from the build goes into the game folder, or is taken out of it when it is left out.
        void Lay(string from, string to, bool wanted)
        {
            // The old copy is deleted even when the file is wanted. A run with the file switched
            // off therefore leaves nothing behind from an earlier run.
            if (File.Exists(to)) File.Delete(to);
            if (!wanted) return;
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            // The copy does not overwrite, which works only because the target was deleted just
            // above.
            File.Copy(Path.Combine(app, from), to);
        }
        Lay(Path.Combine("AssetBundles", "dotahero"), Path.Combine(plugins, "AssetBundles", "dotahero"), withBundle);
        // The optional tooltip mod sits beside the plug-in, in its own folder.
        Lay("LookingGlass.dll", Path.Combine(Paths.PluginPath, "LookingGlass", "LookingGlass.dll"), withLookingGlass);

        NetworkServer.active = true;
        GameAssets.Register();
        new GameObject("Console").AddComponent<RoR2.Console>();
        // The camera is kept in a static field so Wait can move it behind the player on each step.
        Camera = new GameObject("SceneCamera").AddComponent<Camera>();
        new GameObject("CameraRig").AddComponent<CameraRigController>().sceneCam = Camera;
        // R2API comes from the build folder and goes first in the list. After it comes every DLL
        // under PluginPath, including subfolders such as DotaHero and LookingGlass.
        Chainloader.LoadPlugins(new[] { Path.Combine(app, "R2API.dll") }.Concat(Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)));
        // Content is loaded after the plug-ins, so the plug-in's pack is among
        // allLoadedContentPacks when Pack and Survivor search it.
        ContentManager.LoadContent();
    }

    /// <summary>
    /// This is null when no loaded pack has PluginGuid. Describe reads it only after Survivor
    /// turned out non-null, which already means the pack exists.
    /// </summary>
    public static ReadOnlyContentPack Pack => ContentManager.allLoadedContentPacks.FirstOrDefault(p => p.identifier == PluginGuid);

    /// <summary>
    /// Returns the first survivor def of the plug-in's pack. It is null when the pack is missing or
    /// has no survivors, and Program checks for that before loadout, display and spawn.
    /// </summary>
    public static SurvivorDef Survivor => ContentManager.allLoadedContentPacks.Where(p => p.identifier == PluginGuid).SelectMany(p => p.survivorDefs).FirstOrDefault();

    public static IEnumerable<string> Describe()
    {
        var survivor = Survivor;
        // When nothing is registered, the caller still gets one line of output instead of a null
        // dereference further down.
        if (survivor == null) { yield return "no survivor registered"; yield break; }
        var body = survivor.bodyPrefab.GetComponent<CharacterBody>();
        yield return "name: " + Language.GetString(survivor.displayNameToken);
        yield return "subtitle: " + Language.GetString(body.subtitleNameToken);
        yield return "description: " + Language.GetString(survivor.descriptionToken);
        yield return "body: " + survivor.bodyPrefab.name + ", display: " + survivor.displayPrefab.name;
        // Prints one line per GenericSkill component, in component order. Choose and Spawn assume
        // this same order matches Slots.
        foreach (var skill in survivor.bodyPrefab.GetComponents<RoR2.GenericSkill>())
            yield return "skill family " + skill.skillFamily.name + ": "
                + string.Join(", ", skill.skillFamily.variants.Select(v => Language.GetString(v.skillDef.skillNameToken)));
        yield return $"projectiles: {Pack.projectilePrefabs.Count()}, buffs: {Pack.buffDefs.Count()}, effects: {Pack.effectDefs.Count()}";
        foreach (var file in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
            yield return "config: " + file;
    }

    // The run: a flat world floor, the player's body and the monsters, stepped in fixed steps.
    public static readonly string[] Slots = { "primary", "secondary", "utility", "special", "relic" };
    /// <summary>
    /// Loadout[i] is the variant index chosen for Slots[i]. All zeros means the first variant of
    /// every family, and that is what Reset restores.
    /// </summary>
    public static readonly int[] Loadout = new int[5];
    /// <summary>
    /// The skin index that Spawn gives to the next player body. ShowDisplay takes its own index
    /// instead.
    /// </summary>
    public static uint Skin;
    public static CharacterBody Player;
    public static readonly List<CharacterBody> Monsters = new List<CharacterBody>();
    /// <summary>
    /// Button state read by Wait on each step. Only indices 0 to 3 are ever set, because Hold
    /// refuses the relic slot.
    /// </summary>
    static readonly bool[] held = new bool[5];
    static GameObject floor;
    public static Camera Camera;
    public static GameObject Display;

    /// <summary>Shows the survivor's display model as character select does, with the given skin; returns the active visual.</summary>
    public static string ShowDisplay(int skin)
    {
        // Any earlier display is destroyed first, so only one is ever shown.
        if (Display) UnityEngine.Object.Destroy(Display);
        // Placed at z = -100, away from the origin where Spawn puts the player.
        Display = UnityEngine.Object.Instantiate(Survivor.displayPrefab, new Vector3(0f, 0f, -100f), Quaternion.identity);
        Wait(Time.fixedDeltaTime);
        Display.GetComponent<ModelSkinController>().ApplySkin(skin);
        // Returns "Arcana" when the child object of that name is active after the skin is applied;
        // otherwise returns "Default".
        return Display.transform.Find("Arcana").gameObject.activeSelf ? "Arcana" : "Default";
    }

    /// <summary>Removes the run's bodies and arrows and goes back to the default loadout and skin.</summary>
    public static void Reset()
    {
        if (Player) UnityEngine.Object.Destroy(Player.gameObject);
        if (Display) UnityEngine.Object.Destroy(Display);
        foreach (var monster in Monsters) if (monster) UnityEngine.Object.Destroy(monster.gameObject);
        // Removes every ProjectileController in the scene, not only the player's.
        foreach (var arrow in UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>()) UnityEngine.Object.Destroy(arrow.gameObject);
        Monsters.Clear();
        // Resets every slot to variant 0 and releases all buttons, matching the state at startup.
        Array.Clear(Loadout, 0, Loadout.Length);
        Array.Clear(held, 0, held.Length);
        Skin = 0;
        Wait(Time.fixedDeltaTime);
    }

    public static string Choose(string slot, string skillName)
    {
        // The slot name becomes an index. The same index selects the GenericSkill component, so
        // Slots must be in component order.
        int index = Array.IndexOf(Slots, slot);
        if (index < 0) return "unknown slot: " + slot;
        var variants = Survivor.bodyPrefab.GetComponents<GenericSkill>()[index].skillFamily.variants;
        // Compares either the localised name in the current language or the internal skillName,
        // ignoring case. The first variant that matches either one wins.
        int variant = Array.FindIndex(variants, v => string.Equals(Language.GetString(v.skillDef.skillNameToken), skillName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(v.skillDef.skillName, skillName, StringComparison.OrdinalIgnoreCase));
        if (variant < 0) return "no " + slot + " skill named " + skillName;
        // Only the stored index changes. The player body takes it at the next Spawn.
        Loadout[index] = variant;
        return slot + ": " + Language.GetString(variants[variant].skillDef.skillNameToken);
    }

    public static CharacterBody Spawn()
    {
        if (!floor)
        {
            // The floor is created once and kept for the whole run. Reset destroys only bodies,
            // the display and projectiles.
            floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            // A 1000 × 1 × 1000 box centred at y = -0.5, so its top face is at y = 0, where bodies
            // are placed.
            floor.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
        }
        // Spawning again replaces the earlier player body.
        if (Player) UnityEngine.Object.Destroy(Player.gameObject);
        var go = UnityEngine.Object.Instantiate(Survivor.bodyPrefab, Vector3.zero, Quaternion.identity);
        Player = go.GetComponent<CharacterBody>();
        Player.skinIndex = Skin;
        Player.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
        var skills = go.GetComponents<GenericSkill>();
        // Slots.Length is 5, so the body must have at least five GenericSkill components, in Slots
        // order. Each one gets the variant that Loadout chose for it.
        for (int i = 0; i < Slots.Length; i++) skills[i].SetBaseSkill(skills[i].skillFamily.variants[Loadout[i]].skillDef);
        NetworkServer.Spawn(go);
        Wait(1.5f);
        return Player;
    }

    public static CharacterBody Enemy(float metresAhead, float armor = 0f)
    {
        // WaitForCompletion blocks until the monster prefab has loaded.
        var prefab = Addressables.LoadAssetAsync<GameObject>(GameAssets.MonsterBody).WaitForCompletion();
        // With a player, the monster is placed metresAhead along +z from the player's feet.
        // Without one it is placed from the origin; for example, 10 gives (0, 0, 10).
        Vector3 at = Player ? Player.footPosition + Vector3.forward * metresAhead : Vector3.forward * metresAhead;
        var monster = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<CharacterBody>();
        monster.baseArmor = armor;
        NetworkServer.Spawn(monster.gameObject);
        // Recorded so that Wait can aim at it and Status and Reset can reach it.
        Monsters.Add(monster);
        Wait(Time.fixedDeltaTime);
        return monster;
    }

    /// <summary>Holds a skill's button for the given time (a press is one fixed step).</summary>
    public static void Hold(string slot, float seconds)
    {
        int index = Array.IndexOf(Slots, slot);
        // Only the first four slots have buttons. "relic" or an unknown name throws
        // ArgumentException, which Program reports.
        if (index < 0 || index > 3) throw new ArgumentException("no button for " + slot);
        held[index] = true;
        // The hold lasts at least one fixed step, so a press given as 0 seconds still holds the
        // button for one step.
        Wait(Mathf.Max(seconds, Time.fixedDeltaTime));
        held[index] = false;
        // One more step with the button released, so the release is pushed to the input bank.
        Wait(Time.fixedDeltaTime);
    }

    /// <summary>Steps the world; the player aims at the nearest living monster, as a player would.</summary>
    public static void Wait(float seconds)
    {
        // Runs ceil(seconds / step) steps. If the fixed step were 0.02, Wait(0.05) would run at t
        // = 0, 0.02 and 0.04, which is three steps. The 1e-4 margin keeps rounding drift from
        // adding an extra step when seconds is an exact multiple of the step. Zero or a negative
        // value runs no steps.
        for (float t = 0f; t < seconds - 1e-4f; t += Time.fixedDeltaTime)
        {
            if (Player && Player.inputBank)
            {
                var bank = Player.inputBank;
                // Picks the nearest living monster by squared distance, skipping destroyed and
                // dead ones. With none left, the previous aim direction is kept.
                var target = Monsters.Where(m => m && m.healthComponent && m.healthComponent.alive)
                    .OrderBy(m => (m.corePosition - Player.corePosition).sqrMagnitude).FirstOrDefault();
                if (target) bank.aimDirection = (target.corePosition - bank.aimOrigin).normalized;
                // All four buttons are pushed on every step, so a released button is reported as
                // up rather than keeping its old state.
                bank.skill1.PushState(held[0]);
                bank.skill2.PushState(held[1]);
                bank.skill3.PushState(held[2]);
                bank.skill4.PushState(held[3]);
                // The camera follows the player from behind, looking where the player aims.
                Camera.transform.position = Player.corePosition - bank.aimDirection * 4f + Vector3.up;
                Camera.transform.rotation = Quaternion.LookRotation(bank.aimDirection);
            }
            World.Step(Time.fixedDeltaTime);
        }
    }

    public static IEnumerable<string> Status()
    {
        // The player comes first, then the monsters. Null or destroyed bodies are skipped, for
        // example before the first Spawn.
        foreach (var body in new[] { Player }.Concat(Monsters).Where(b => b))
        {
            var health = body.healthComponent;
            // Goes through every buff index in the catalog and keeps only those the body has at
            // least once, shown as "name xcount".
            var buffs = Enumerable.Range(0, BuffCatalog.buffCount).Select(i => (BuffIndex)i).Where(b => body.GetBuffCount(b) > 0)
                .Select(b => BuffCatalog.GetBuffDef(b).name + " x" + body.GetBuffCount(b));
            yield return $"{body.name}: health {health.health:0.#}/{health.fullHealth:0.#}{(health.alive ? "" : " (dead)")}, "
                + $"move speed {body.moveSpeed:0.##}, attack speed {body.attackSpeed:0.##}, crit {body.crit:0.#}%, "
                + $"position ({body.footPosition.x:0.##}, {body.footPosition.y:0.##}, {body.footPosition.z:0.##}), buffs [{string.Join(", ", buffs)}]";
        }
    }
}
