/*
 * Builds the Drow Ranger's skill definitions and skill families and attaches them to a body
 * prefab. Init adds an extra relic slot held by a DrowLoadout component, then fills the primary,
 * secondary, utility and special slots. Each slot is filled through Assign, which wraps the given
 * definitions in one registered SkillFamily named after its first entry. Create and Relic share
 * the token naming scheme and register each definition with Content, and Create also registers the
 * entity state type. The locator's skill list is rebuilt last, so it includes the added relic
 * slot.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;
using System;
using R2API;
using EntityStates;
using R2API.Networking.Interfaces;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using DotaHero.Modules;

namespace DotaHero.DrowRanger
{
    internal static class DrowRangerSkills
    {
        /// <summary>
        /// Set only by Init and null until it runs.
        /// </summary>
        public static SkillDef Pike, Butterfly, Daedalus;
        public static SkillDef Hypothermia;
        public static SkillDef Marksmanship;

        public static void Init(GameObject bodyPrefab)
        {
            var locator = bodyPrefab.GetComponent<SkillLocator>();

            // The relic slot is a GenericSkill outside the four standard locator slots, reached
            // through DrowLoadout.relic.
            var loadout = bodyPrefab.AddComponent<DrowLoadout>();
            loadout.relic = bodyPrefab.AddComponent<GenericSkill>();
            loadout.relic.skillName = "DrowRelic";
            loadout.relic.loadoutTitleToken = "DROWRANGER_RELIC_TITLE";
            Pike      = Relic("Pike",      "PIKE",      "iconpike");
            Butterfly = Relic("Butterfly", "BUTTERFLY", "iconbutterfly");
            Daedalus  = Relic("Daedalus",  "DAEDALUS",  "icondaedalus");
            Assign(loadout.relic, Pike, Butterfly, Daedalus);

            // Frost arrows and Hypothermia share the primary slot.
            var drowPrimary = Create("DrowFrostArrow", "PRIMARY", DrowRangerAssets.iconPrimary, typeof(DrowFireArrow), "Weapon", 0f, true);
            Hypothermia = Create("DrowHypothermia", "HYPOTHERMIA",
                Icon("iconhypothermia"), typeof(DrowFireArrow), "Weapon", 0f, true);
            ((DrowCombatSkillDef)drowPrimary).blockDuringVolley = ((DrowCombatSkillDef)Hypothermia).blockDuringVolley = true;
            // These values override the ones Create sets (mustKeyPress true, priority Skill), so
            // both primary choices activate while the button is held and can be interrupted by any
            // state.
            drowPrimary.mustKeyPress = Hypothermia.mustKeyPress = false;
            drowPrimary.interruptPriority = Hypothermia.interruptPriority = InterruptPriority.Any;
            // The first definition passed to Assign names the family, here DrowFrostArrowFamily.
            Assign(locator.primary, drowPrimary, Hypothermia);
            Assign(locator.secondary,
                Create("DrowMultishot", "SECONDARY", DrowRangerAssets.iconSecondary, typeof(DrowMultishot), "Weapon", 9f, true));
            // Gust recharges in 8 seconds and cancels sprinting; Glacier takes 16 seconds and,
            // with combat false, neither cancels sprinting nor counts as a combat skill.
            Assign(locator.utility,
                Create("DrowGust", "UTILITY", DrowRangerAssets.iconUtility, typeof(DrowGust), "Body", 8f, true),
                Create("DrowGlacier", "GLACIER", Icon("iconglacier"),
                       typeof(DrowGlacierState), "Body", 16f, false));

            // Marksmanship and the relic skills name this machine, so their states run apart from
            // the Weapon and Body machines.
            Prefabs.AddEntityStateMachine(bodyPrefab, "DrowStance",
                null, null, true, true);
            Marksmanship = Create("DrowMarksmanship", "SPECIAL", DrowRangerAssets.iconSpecial,
                              typeof(DrowMarksmanship), "DrowStance", 25f, false);
            Assign(locator.special,
                Marksmanship,
                Create("DrowWinterStrike", "WINTER", Icon("iconwinter"),
                       typeof(DrowWinterStrike), "Weapon", 10f, true));
            // Rebuilt from every GenericSkill component after the relic slot was added, so the
            // locator's list includes it.
            locator.allSkills = bodyPrefab.GetComponents<GenericSkill>();
            locator.passiveSkill = new SkillLocator.PassiveSkill { enabled = false };
        }

        /// <summary>
        /// Falls back to the special skill icon when the named sprite does not load.
        /// </summary>
        static Sprite Icon(string key)
            => DrowRangerAssets.LoadSprite(key) ?? DrowRangerAssets.iconSpecial;
        static SkillDef Relic(string name, string token, string icon)
        {
            var skill = ScriptableObject.CreateInstance<DrowRelicSkillDef>();
            skill.skillName = "Drow" + name;
            skill.name = skill.skillName;
            skill.skillNameToken = "DROWRANGER_" + token + "_NAME";
            skill.skillDescriptionToken = "DROWRANGER_" + token + "_DESC";
            skill.icon = Icon(icon);
            skill.activationStateMachineName = "DrowStance";
            // Activating a relic only puts the DrowStance machine into Idle.
            skill.activationState = new SerializableEntityStateType(typeof(Idle));
            // With one required stock and none consumed, choosing a relic never spends its single
            // stock; the stock count and cooldown are hidden from the HUD.
            skill.baseMaxStock = 1; skill.requiredStock = 1; skill.stockToConsume = 0;
            skill.fullRestockOnAssign = true;
            skill.cancelSprintingOnActivation = false;
            skill.hideCooldown = true;
            skill.hideStockCount = true;
            Content.AddSkillDef(skill);
            return skill;
        }

        static SkillDef Create(string name, string token, Sprite icon, Type state,
                               string machine, float cooldown, bool combat)
        {
            var skill = ScriptableObject.CreateInstance<DrowCombatSkillDef>();
            skill.skillName = name;
            skill.name = name;
            skill.skillNameToken = "DROWRANGER_" + token + "_NAME";
            skill.skillDescriptionToken = "DROWRANGER_" + token + "_DESC";
            skill.icon = icon;
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = machine;
            // Defaults that Init overrides afterwards for the two primary definitions.
            skill.interruptPriority = InterruptPriority.Skill;
            skill.baseMaxStock = 1;
            skill.baseRechargeInterval = cooldown;
            skill.rechargeStock = 1;
            skill.requiredStock = 1;
            skill.stockToConsume = 1;
            skill.fullRestockOnAssign = true;
            skill.mustKeyPress = true;
            skill.cancelSprintingOnActivation = combat;
            skill.canceledFromSprinting = false;
            skill.beginSkillCooldownOnSkillEnd = false;
            skill.isCombatSkill = combat;
            // Keyword tooltips are chosen by the token string, so renaming a token such as WINTER
            // drops its keywords; SECONDARY and GLACIER match no branch and get none.
            if (token == "PRIMARY")
                skill.keywordTokens = new[] { "DROWRANGER_KEYWORD_FROST", "DROWRANGER_KEYWORD_RANGE" };
            else if (token == "HYPOTHERMIA")
                skill.keywordTokens = new[] { "DROWRANGER_KEYWORD_HYPOTHERMIA", "DROWRANGER_KEYWORD_RANGE" };
            else if (token == "SPECIAL" || token == "WINTER")
                skill.keywordTokens = new[] { "DROWRANGER_KEYWORD_ARMOR" };
            else if (token == "UTILITY")
                skill.keywordTokens = new[] { "KEYWORD_STUNNING" };
            Content.AddSkillDef(skill);
            // Called once per definition, so a state type shared by two definitions, like
            // DrowFireArrow, is passed in twice.
            Content.AddEntityState(state);
            return skill;
        }

        static void Assign(GenericSkill skill, params SkillDef[] defs)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            // Needs at least one definition because defs[0] is read; for example, a single
            // Multishot definition gives a one-variant family named DrowMultishotFamily.
            family.name = defs[0].skillName + "Family";
            family.variants = new SkillFamily.Variant[defs.Length];
            for (int i = 0; i < defs.Length; i++)
                family.variants[i] = new SkillFamily.Variant
                {
                    skillDef = defs[i],
                    viewableNode = new ViewablesCatalog.Node(defs[i].skillNameToken, false, null)
                };
            // Writes the backing field directly, replacing any family the slot already held.
            skill._skillFamily = family;
            Content.AddSkillFamily(family);
        }
    }
}
