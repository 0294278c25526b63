// Stand-in for the R2API mod library: its loader plug-in (id "com.bepis.r2api"), PrefabAPI, LanguageAPI,
// Skins and the NetworkCompatibility attribute.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    [BepInPlugin(PluginGUID, "R2API", "5.0.0")]
    public class R2APIPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bepis.r2api";
    }

    public static class PrefabAPI
    {
        static readonly Dictionary<string, GameObject> networked = new Dictionary<string, GameObject>();

        // The copy is kept out of the scene like a prefab (no messages run on it).
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            GameObject clone;
            using (World.AssetScope()) clone = UnityEngine.Object.Instantiate(g);
            clone.name = nameToSet;
            if (registerNetwork) Register(clone);
            return clone;
        }

        static void Register(GameObject prefab)
        {
            var identity = prefab.GetComponent<NetworkIdentity>() ?? prefab.AddComponent<NetworkIdentity>();
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(prefab.name));
                identity.assetId = NetworkHash128.Parse(BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant());
            }
            if (networked.TryGetValue(identity.assetId.ToString(), out var other) && other && other != prefab)
                Debug.LogWarning($"PrefabAPI: a networked prefab named {prefab.name} is already registered; the newer one replaces it");
            networked[identity.assetId.ToString()] = prefab;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value, string language)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
            RoR2.Language.FindLanguageByName(string.IsNullOrEmpty(language) ? "en" : language).SetStringByToken(key, value ?? "");
        }
    }

    public class SkinDefParamsInfo
    {
        public string Name, NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            var p = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.name = info.Name; p.name = info.Name + "Params";
            skin.nameToken = info.NameToken;
            skin.icon = info.Icon;
            skin.rootObject = info.RootObject;
            p.rendererInfos = (CharacterModel.RendererInfo[])(info.RendererInfos ?? Array.Empty<CharacterModel.RendererInfo>()).Clone();
            p.gameObjectActivations = (SkinDefParams.GameObjectActivation[])(info.GameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>()).Clone();
            skin.skinDefParams = p;
            return skin;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub, while R2API's attribute keeps them for its
        /// mod-list check between players.
        /// </summary>
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
        }
    }
}
