/*
 * Builds survivor, buff and effect definitions from the given arguments and appends each to its
 * list in ContentPacks. The prefabs, skill defs, skill families and state types passed to the
 * other methods are appended to their lists in the same way. Every call appends exactly one item.
 */
using RoR2;
using RoR2.Skills;
using System;
using UnityEngine;

namespace DotaHero.Modules
{
    /// <summary>
    /// Creates the hero's defs and puts each one in its ContentPacks list.
    /// </summary>
    internal static class Content
    {
        /// <summary>
        /// The tokens are the prefix followed by NAME, DESCRIPTION, OUTRO_FLAVOR and OUTRO_FAILURE.
        /// </summary>
        internal static SurvivorDef CreateSurvivor(GameObject bodyPrefab, GameObject displayPrefab, Color color, string tokenPrefix, UnlockableDef unlockableDef, float sortPosition)
        {
            var survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = color;
            // cachedName is the body prefab's name with every "Body" removed; for example,
            // "HeroBody" becomes "Hero".
            survivorDef.cachedName = bodyPrefab.name.Replace("Body", "");
            survivorDef.displayNameToken = tokenPrefix + "NAME";
            survivorDef.descriptionToken = tokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = tokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = tokenPrefix + "OUTRO_FAILURE";
            survivorDef.desiredSortPosition = sortPosition;
            survivorDef.unlockableDef = unlockableDef;
            ContentPacks.survivorDefs.Add(survivorDef);
            return survivorDef;
        }

        internal static void AddCharacterBodyPrefab(GameObject bodyPrefab) => ContentPacks.bodyPrefabs.Add(bodyPrefab);

        internal static void AddProjectilePrefab(GameObject projectilePrefab) => ContentPacks.projectilePrefabs.Add(projectilePrefab);

        internal static void AddSkillDef(SkillDef skillDef) => ContentPacks.skillDefs.Add(skillDef);

        internal static void AddSkillFamily(SkillFamily skillFamily) => ContentPacks.skillFamilies.Add(skillFamily);

        internal static void AddEntityState(Type entityState) => ContentPacks.entityStates.Add(entityState);

        internal static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            var buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            buffDef.iconSprite = buffIcon;
            ContentPacks.buffDefs.Add(buffDef);
            return buffDef;
        }

        internal static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            // The effect def is built straight from the prefab and then appended to the effect
            // list.
            var effectDef = new EffectDef(effectPrefab);
            ContentPacks.effectDefs.Add(effectDef);
            return effectDef;
        }
    }
}
