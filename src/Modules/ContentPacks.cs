using RoR2.ContentManagement;     // para: IContentPackProvider
using RoR2;                       // para: SurvivorDef, BuffDef, EffectDef
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Collections;

namespace DotaHero.Modules
{
    /// <summary>
    /// Content provider for the mod. Its static lists are filled during loading and copied into one
    /// pack that the game then receives.
    /// </summary>
    internal class ContentPacks : IContentPackProvider
    {
        internal ContentPack contentPack = new ContentPack();

        public string identifier => "local.dotahero";

        #region Content Fields - Where you keep/create EVERYTHING
        /// <summary>
        /// These lists are read only once, in LoadStaticContentAsync, after the bootstrap runs.
        /// Anything added later never reaches the game.
        /// </summary>
        public static List<GameObject> bodyPrefabs = new List<GameObject>();
        public static List<GameObject> masterPrefabs = new List<GameObject>();
        public static List<GameObject> networkedObjectPrefabs = new List<GameObject>();
        public static List<GameObject> projectilePrefabs = new List<GameObject>();
        public static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        public static List<RoR2.Skills.SkillFamily> skillFamilies = new List<RoR2.Skills.SkillFamily>();
        public static List<RoR2.Skills.SkillDef> skillDefs = new List<RoR2.Skills.SkillDef>();
        public static List<Type> entityStates = new List<Type>();
        public static List<BuffDef> buffDefs = new List<BuffDef>();
        public static List<EffectDef> effectDefs = new List<EffectDef>();
        public static List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();
        #endregion Content Fields


        /// <summary>
        /// Must run before the game collects content pack providers. Otherwise this pack is never
        /// requested.
        /// </summary>
        public void Initialize()
        {
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }

        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        // The following optional IContentPackProvider methods implemented below are called sequentially: LoadStaticContentAsnyc, GenerateContentPackAsync, and FinalizeAsync.
        // You dont need all three, but they provide different neat stuff!
        // If you use a custom Task, make sure to call ReportProgress on the given args! Not reporting progress will stall the async loading.

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Inicializar el contenido de DrowRanger
            yield return DrowRangerBootstrap.InitializeContent();

            // The bootstrap is awaited first, so the lists are complete before they are copied. If
            // it bails out early, the lists stay empty and the pack registers nothing new.
            contentPack.identifier = identifier;
            // Set ContentPack fields after all are populated.
            contentPack.bodyPrefabs.Add([.. bodyPrefabs]);
            contentPack.masterPrefabs.Add([.. masterPrefabs]);
            contentPack.projectilePrefabs.Add([.. projectilePrefabs]);
            contentPack.networkedObjectPrefabs.Add([.. networkedObjectPrefabs]);
            contentPack.survivorDefs.Add([.. survivorDefs]);
            contentPack.unlockableDefs.Add([.. unlockableDefs]);
            contentPack.skillDefs.Add([.. skillDefs]);
            contentPack.skillFamilies.Add([.. skillFamilies]);
            contentPack.entityStateTypes.Add([.. entityStates]);
            contentPack.buffDefs.Add([.. buffDefs]);
            contentPack.effectDefs.Add([.. effectDefs]);
            contentPack.networkSoundEventDefs.Add([.. networkSoundEventDefs]);
            args.ReportProgress(1f);
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Relies on LoadStaticContentAsync having already filled contentPack, since this step
            // only copies it into the game's output.
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            //Here you could do any post-load finalization of the loaded ContentPack.
            args.ReportProgress(1f);
            yield break;
        }
    }
}
