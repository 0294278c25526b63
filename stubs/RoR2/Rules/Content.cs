// Stand-in for the game's content loading (RoR2.ContentManagement): providers are collected, their three
// steps run to the end (nested IEnumerators followed, yielded Addressables handles waited on) with progress,
// the packs assigned, every BuffDef given its buffIndex and onContentPacksAssigned raised. The host calls
// ContentManager.LoadContent(). Also the content defs (SurvivorDef, UnlockableDef, NetworkSoundEventDef),
// Language (current language, token tables, change event) and HG.ReadOnlyArray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HG;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
    }

    public class UnlockableDef : ScriptableObject { }

    public class NetworkSoundEventDef : ScriptableObject { }

    // One language's token table. FindLanguageByName creates the language on first use, so token
    // sources (the LanguageAPI stand-in) can fill any language; the host switches with SetCurrentLanguage.
    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public readonly string name;

        private Language(string name) => this.name = name;

        public static Language english => FindLanguageByName("en");
        public static Language currentLanguage { get; private set; } = english;
        public static event Action onCurrentLanguageChanged;

        public static Language FindLanguageByName(string name)
        {
            lock (languages)
            {
                if (!languages.TryGetValue(name, out var l)) languages[name] = l = new Language(name);
                return l;
            }
        }

        public static void SetCurrentLanguage(string name)
        {
            var l = FindLanguageByName(name);
            if (l == currentLanguage) return;
            currentLanguage = l;
            onCurrentLanguageChanged?.Invoke();
        }

        public void SetStringByToken(string token, string value) => strings[token] = value;
        public string GetLocalizedStringByToken(string token) =>
            strings.TryGetValue(token, out var s) || this != english && english.strings.TryGetValue(token, out s) ? s : token;

        public static string GetString(string token) => (currentLanguage ?? english).GetLocalizedStringByToken(token);
        public static string GetString(string token, string language) => FindLanguageByName(language).GetLocalizedStringByToken(token);
    }
}

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IReadOnlyList<T>
    {
        private readonly List<T> items = new List<T>();
        public int Count => items.Count;
        public T this[int index] => items[index];
        public void Add(T[] newItems) => items.AddRange(newItems);
        public void CopyFrom(NamedAssetCollection<T> other) { items.Clear(); items.AddRange(other.items); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>(),
            masterPrefabs = new NamedAssetCollection<GameObject>(), projectilePrefabs = new NamedAssetCollection<GameObject>(),
            networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.unlockableDefs.CopyFrom(src.unlockableDefs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.networkSoundEventDefs.CopyFrom(src.networkSoundEventDefs);
        }
    }

    /// <summary>
    /// This stub exposes only five collections and the identifier. The game's ReadOnlyContentPack
    /// gives read access to every collection of the pack, such as bodyPrefabs, skillDefs and
    /// entityStateTypes.
    /// </summary>
    public readonly struct ReadOnlyContentPack
    {
        private readonly ContentPack pack;
        public ReadOnlyContentPack(ContentPack pack) => this.pack = pack;
        public string identifier => pack.identifier;
        public IReadOnlyList<GameObject> projectilePrefabs => pack.projectilePrefabs;
        public IReadOnlyList<GameObject> networkedObjectPrefabs => pack.networkedObjectPrefabs;
        public IReadOnlyList<SurvivorDef> survivorDefs => pack.survivorDefs;
        public IReadOnlyList<BuffDef> buffDefs => pack.buffDefs;
        public IReadOnlyList<EffectDef> effectDefs => pack.effectDefs;
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ContentPackLoadArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float fraction) => progress = Mathf.Clamp01(fraction);
    }
    public class LoadStaticContentAsyncArgs : ContentPackLoadArgs { }
    public class GetContentPackAsyncArgs : ContentPackLoadArgs { public ContentPack output = new ContentPack(); }
    public class FinalizeAsyncArgs : ContentPackLoadArgs { }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static event Action<ReadOnlyArray<ReadOnlyContentPack>> onContentPacksAssigned;

        public static ReadOnlyArray<ReadOnlyContentPack> allLoadedContentPacks { get; private set; } = new ReadOnlyArray<ReadOnlyContentPack>(Array.Empty<ReadOnlyContentPack>());
        // Overall progress of the current load, 0..1 (three steps per provider).
        public static float progress { get; private set; }

        // Host side: runs the whole load synchronously.
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            int n = providers.Count;
            var outputs = new ContentPack[n];
            progress = 0f;
            for (int step = 0; step < 3; step++)
                for (int i = 0; i < n; i++)
                {
                    var p = providers[i];
                    ContentPackLoadArgs args;
                    IEnumerator routine;
                    switch (step)
                    {
                        case 0: { var a = new LoadStaticContentAsyncArgs(); args = a; routine = p.LoadStaticContentAsync(a); break; }
                        case 1: { var a = new GetContentPackAsyncArgs(); args = a; outputs[i] = a.output; routine = p.GenerateContentPackAsync(a); break; }
                        default: { var a = new FinalizeAsyncArgs(); args = a; routine = p.FinalizeAsync(a); break; }
                    }
                    try { Run(routine, () => progress = (step * n + i + args.progress) / (3f * n)); }
                    catch (Exception e) { Debug.LogError("Content pack provider " + p.identifier + " failed: " + e); }
                    progress = (step * n + i + 1f) / (3f * n);
                }
            for (int i = 0; i < n; i++) if (string.IsNullOrEmpty(outputs[i].identifier)) outputs[i].identifier = providers[i].identifier;
            allLoadedContentPacks = new ReadOnlyArray<ReadOnlyContentPack>(outputs.Select(o => new ReadOnlyContentPack(o)).ToArray());
            BuffCatalog.SetBuffDefs(outputs.SelectMany(o => o.buffDefs).Where(b => b).Distinct().ToArray());
            progress = 1f;
            onContentPacksAssigned?.Invoke(allLoadedContentPacks);
        }

        private static void Run(IEnumerator routine, Action onStep)
        {
            var stack = new Stack<IEnumerator>();
            if (routine != null) stack.Push(routine);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                onStep();
                object current = top.Current;
                if (current == null) continue;
                var wait = current.GetType().GetMethod("WaitForCompletion", Type.EmptyTypes);
                if (wait != null) { wait.Invoke(current, null); continue; }
                if (current is IEnumerator nested) stack.Push(nested);
            }
        }
    }
}

namespace HG
{
    public readonly struct ReadOnlyArray<T> : IReadOnlyList<T>
    {
        private readonly T[] src;
        public ReadOnlyArray(T[] src) => this.src = src ?? Array.Empty<T>();
        public int Length => src?.Length ?? 0;
        public int Count => Length;
        public T this[int index] => src[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(src ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
