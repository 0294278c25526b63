/*
 * Checks what the loaded plug-in registered in the shared game: the survivor and its content, its
 * item display anchors, the LookingGlass proc tables, and their rebuilding when the language
 * changes. Cases that need a different start, such as no LookingGlass, no asset bundle or a config
 * written in advance, use GameFixture.RunExample. That runs the example in its own process with a
 * new game directory and checks its printed output or saved files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using DotaHero.DrowRanger;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using Xunit;

namespace DotaHero.Tests;

[Collection("game")]
public class LoadTests
{
    [Fact]
    public void TheLoadedPlugInRegistersTheSurvivorWithItsContent()
    {
        var survivor = Host.Survivor;
        Assert.Equal("DrowRangerBody", survivor.bodyPrefab.name);
        Assert.Equal(101f, survivor.desiredSortPosition);
        Assert.Equal("Drow Ranger", Language.GetString(survivor.displayNameToken, "en"));
        Assert.Equal("卓尔游侠", Language.GetString(survivor.displayNameToken, "zh-CN"));

        // One comma-joined string of skill names for each GenericSkill, in component order, gives
        // the five slots and their variants.
        var families = survivor.bodyPrefab.GetComponents<GenericSkill>()
            .Select(s => string.Join(",", s.skillFamily.variants.Select(v => v.skillDef.skillName))).ToArray();
        Assert.Equal(new[] { "DrowFrostArrow,DrowHypothermia", "DrowMultishot", "DrowGust,DrowGlacier",
            "DrowMarksmanship,DrowWinterStrike", "DrowPike,DrowButterfly,DrowDaedalus" }, families);
        // The content pack must hold 8 projectiles, 5 buffs and the glacier network prefab with a
        // NetworkIdentity. Every buff must have a catalog index.
        Assert.Equal(8, Host.Pack.projectilePrefabs.Count());
        Assert.Equal(5, Host.Pack.buffDefs.Count());
        Assert.Contains(Host.Pack.networkedObjectPrefabs, p => p.name == "DrowGlacierNetwork" && p.GetComponent<UnityEngine.Networking.NetworkIdentity>());
        Assert.All(Host.Pack.buffDefs, b => Assert.True(b.buffIndex != BuffIndex.None));
    }

    [Fact]
    public void ItemDisplayRulesPointAtItemDisplayAnchorsOfTheBodysModel()
    {
        var model = Host.Survivor.bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>();
        var locator = model.GetComponent<ChildLocator>();
        // Collects each non-empty childName from all display rules once. Each must start with
        // ItemDisplay_ and resolve through the model's ChildLocator.
        var names = model.itemDisplayRuleSet.keyAssetRuleGroups.SelectMany(g => g.displayRuleGroup.rules)
            .Select(r => r.childName).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToArray();
        Assert.Contains("ItemDisplay_Head", names);
        Assert.All(names, n => { Assert.StartsWith("ItemDisplay_", n); Assert.NotNull(locator.FindChild(n)); });
    }

    [Fact]
    public void ProcNotesGoIntoLookingGlassTablesInTheCurrentLanguage()
    {
        var skills = ProcCoefficientData.skills;
        var notes = ProcCoefficientData.skillsAdditional;
        // Ten skills and their proc coefficients, keyed by name token, must be exactly the
        // DROWRANGER_ entries of the skills table. Seven of them carry extra notes.
        var procs = new Dictionary<string, float> { ["PRIMARY"] = 1, ["HYPOTHERMIA"] = 1, ["SECONDARY"] = 1, ["UTILITY"] = 0, ["GLACIER"] = 0,
            ["SPECIAL"] = -1, ["WINTER"] = 2, ["PIKE"] = -1, ["BUTTERFLY"] = -1, ["DAEDALUS"] = -1 };
        Assert.Equal(procs.ToDictionary(p => "DROWRANGER_" + p.Key + "_NAME", p => p.Value), skills.Where(e => e.Key.StartsWith("DROWRANGER_")));
        Assert.Equal(7, notes.Keys.Count(k => k.StartsWith("DROWRANGER_")));
        Assert.Contains("piercing up to 5 enemies", notes["DROWRANGER_WINTER_NAME"]);
        // A note planted for pike must be gone after the language change. This shows the change
        // rebuilds the notes table instead of only overwriting entries.
        notes["DROWRANGER_PIKE_NAME"] = "\nan older note";
        try
        {
            Language.SetCurrentLanguage("zh-CN");
            Assert.Contains("最多贯穿 5 名敌人", notes["DROWRANGER_WINTER_NAME"]);
            Assert.False(notes.ContainsKey("DROWRANGER_PIKE_NAME"));
        }
        finally { Language.SetCurrentLanguage("en"); }
        // Switching back to English rebuilds the English notes.
        Assert.Contains("piercing up to 5 enemies", notes["DROWRANGER_WINTER_NAME"]);
    }

    [Fact]
    public void AfterThePlugInIsDestroyedALanguageChangeWritesNothing()
    {
        // The plug-in instance is destroyed and both tables are emptied. A language change
        // afterwards must leave them empty, so the plug-in's language hook no longer runs once it
        // is destroyed.
        UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[Host.PluginGuid].Instance);
        ProcCoefficientData.skills.Clear();
        ProcCoefficientData.skillsAdditional.Clear();
        try
        {
            Language.SetCurrentLanguage("zh-CN");
            Assert.Empty(ProcCoefficientData.skills);
            Assert.Empty(ProcCoefficientData.skillsAdditional);
        }
        finally
        {
            Language.SetCurrentLanguage("en");
            // The fixture's game is shared, so the tables are refilled for the tests that follow.
            DrowLookingGlass.Init(); // the tables again for the other tests
        }
    }

    [Fact]
    public void WithoutLookingGlassThePlugInLoadsAndWritesNoNotes()
    {
        // The example reads commands from standard input: switch to Chinese, then print the notes.
        string output = GameFixture.RunExample("language zh-CN\nnotes\n", GameFixture.NewGameDir(), "--no-lookingglass");
        Assert.DoesNotContain("LookingGlass", output);
        Assert.Contains("name: 卓尔游侠", output);
        Assert.Contains("no tooltip notes", output);
    }

    [Fact]
    public void AMissingBundleLeavesNothingRegisteredAndLinesThatCannotRunSayWhy()
    {
        // Without the bundle, each command that needs the survivor reports that none is
        // registered. An unknown button is named, and spawning a monster still works.
        string output = GameFixture.RunExample("spawn\ndisplay 0\nloadout primary Hypothermia\nskin x\npress relic\nenemy 5\n", GameFixture.NewGameDir(), "--no-bundle");
        Assert.Contains("Could not load asset bundle", output);
        Assert.Equal(4, output.Split('\n').Count(l => l.Trim() == "no survivor registered"));
        Assert.Contains("skin x: ", output);
        Assert.Contains("press relic: no button for relic", output);
        Assert.Contains("enemy LemurianBody(Clone) at 5 m", output);
    }

    [Fact]
    public void ConfigKeepsSavedValuesAndClampsRanges()
    {
        string game = GameFixture.NewGameDir();
        string config = Path.Combine(game, "BepInEx", "config", "DrowRanger.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        // A saved ModelScale of 9 must be written back clamped to 1.5. A saved PrimaryDamage of
        // 3.5 must survive, and the missing SoundVolume must be added as 0.75.
        File.WriteAllText(config, "[Visual]\nModelScale = 9\n\n[DesignV05.Skills]\nPrimaryDamage = 3.5\n");
        GameFixture.RunExample("", game);
        string saved = File.ReadAllText(config);
        Assert.Contains("ModelScale = 1.5", saved);
        Assert.Contains("PrimaryDamage = 3.5", saved);
        Assert.Contains("SoundVolume = 0.75", saved);
    }
}
