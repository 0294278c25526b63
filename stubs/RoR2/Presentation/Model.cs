// Stand-in for the game's character model side: CharacterModel, ModelLocator, ChildLocator, skins
// (ModelSkinController, SkinDef, SkinDefParams), item display rules and temporary overlays.
// Skins really apply (object activations, mesh replacements, renderer infos); rendering is plain.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        /// <summary>
        /// Here CharacterModel holds only these fields and has no methods that use
        /// itemDisplayRuleSet or temporaryOverlays; the game's CharacterModel spawns item displays
        /// from the rule set as the inventory changes and draws the overlays on its renderers.
        /// </summary>
        public CharacterBody body;
        public bool autoPopulateLightInfos;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public SkinnedMeshRenderer mainSkinnedMeshRenderer;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public Animator forcedAnimatorAtStart;
        public Animator modelAnimator { get; private set; }

        public void SetAnimator(Animator animator) => modelAnimator = animator;
    }

    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public int FindChildIndex(string childName)
        {
            if (transformPairs == null) return -1;
            for (int i = 0; i < transformPairs.Length; i++)
                if (transformPairs[i].name == childName) return i;
            return -1;
        }

        public Transform FindChild(int index) =>
            transformPairs != null && index >= 0 && index < transformPairs.Length ? transformPairs[index].transform : null;

        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex = -1;
        public event Action<int> onSkinApplied;

        private void Start()
        {
            var model = GetComponent<CharacterModel>();
            // Only a body's model applies a skin by itself; character select applies the display's skin.
            if (model && model.body) ApplySkin((int)model.body.skinIndex);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
            onSkinApplied?.Invoke(skinIndex);
        }
    }

    public partial class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams;

        // The skin is authored against rootObject (a prefab); the same objects are found in the
        // model it is applied to by their path below the root.
        public void Apply(GameObject modelObject)
        {
            if (baseSkins != null) foreach (var b in baseSkins) if (b) b.Apply(modelObject);
            if (!skinDefParams || !modelObject) return;
            foreach (var a in skinDefParams.gameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>())
            {
                var target = Resolve(a.gameObject ? a.gameObject.transform : null, modelObject);
                if (target) target.gameObject.SetActive(a.shouldActivate);
            }
            foreach (var m in skinDefParams.meshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>())
            {
                var target = Resolve(m.renderer ? m.renderer.transform : null, modelObject);
                if (!target || !m.mesh) continue;
                var smr = target.GetComponent<SkinnedMeshRenderer>();
                if (smr) smr.sharedMesh = m.mesh;
                else { var filter = target.GetComponent<MeshFilter>(); if (filter) filter.sharedMesh = m.mesh; }
            }
            var infos = skinDefParams.rendererInfos;
            var model = modelObject.GetComponent<CharacterModel>();
            if (infos != null && infos.Length > 0 && model)
            {
                var mapped = new CharacterModel.RendererInfo[infos.Length];
                for (int i = 0; i < infos.Length; i++)
                {
                    mapped[i] = infos[i];
                    var t = Resolve(infos[i].renderer ? infos[i].renderer.transform : null, modelObject);
                    mapped[i].renderer = t ? t.GetComponent(infos[i].renderer.GetType()) as Renderer : null;
                    if (mapped[i].renderer && mapped[i].defaultMaterial) mapped[i].renderer.sharedMaterial = mapped[i].defaultMaterial;
                }
                model.baseRendererInfos = mapped;
            }
        }

        private Transform Resolve(Transform authored, GameObject modelObject)
        {
            if (!authored) return null;
            if (!rootObject || authored.IsChildOf(modelObject.transform)) return authored;
            var names = new List<string>();
            for (var t = authored; t; t = t.parent)
            {
                if (t == rootObject.transform)
                {
                    names.Reverse();
                    return names.Count == 0 ? modelObject.transform : modelObject.transform.Find(string.Join("/", names));
                }
                names.Add(t.name);
            }
            return authored;
        }
    }

    public partial class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
            /// <summary>
            /// SkinDef.Apply reads only mesh and never loads meshAddress, while the game can load
            /// the replacement mesh from this address.
            /// </summary>
            public AssetReferenceT<Mesh> meshAddress;
        }

        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
    }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }

    [Flags]
    public enum LimbFlags { None = 0, LeftCalf = 16 }

    [Serializable]
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
        public LimbFlags limbMask;
    }

    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public partial class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public DisplayRuleGroup displayRuleGroup;
        }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = Array.Empty<KeyAssetRuleGroup>();
    }

    public static class TemporaryOverlayManager
    {
        private static readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();

        public static TemporaryOverlayInstance AddOverlay(GameObject owner)
        {
            var overlay = new TemporaryOverlayInstance(owner) { managerIndex = overlays.Count };
            overlays.Add(overlay);
            return overlay;
        }

        public static void RemoveOverlay(int index)
        {
            if (index < 0 || index >= overlays.Count) return;
            var overlay = overlays[index];
            overlays.RemoveAt(index);
            for (int i = index; i < overlays.Count; i++) overlays[i].managerIndex = i;
            overlay.managerIndex = -1;
            overlay.Destroy();
        }
    }

    public class TemporaryOverlayInstance
    {
        public readonly GameObject gameObject;
        public int managerIndex = -1;
        public Material originalMaterial;
        public Material materialInstance;
        public bool animateShaderAlpha;
        public CharacterModel assignedCharacterModel;

        public TemporaryOverlayInstance(GameObject owner) => gameObject = owner;

        public void AddToCharacterModel(CharacterModel model)
        {
            if (originalMaterial && !materialInstance) materialInstance = new Material(originalMaterial);
            assignedCharacterModel = model;
            if (model) model.temporaryOverlays.Add(this);
        }

        public void Destroy()
        {
            if (assignedCharacterModel) assignedCharacterModel.temporaryOverlays.Remove(this);
            assignedCharacterModel = null;
            if (materialInstance) UnityEngine.Object.Destroy(materialInstance);
            materialInstance = null;
        }
    }
}
