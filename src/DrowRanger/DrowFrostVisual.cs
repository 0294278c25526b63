/*
 * Builds one shared frost material at start-up and gives every character body a component that
 * shows it as a model overlay while the body has Frost Arrows or Hypothermia stacks. Init copies
 * the bundled material, takes colour, main texture and normal map from RoR2's frozen material,
 * then attaches the component to bodies that already exist and to each body that starts later.
 * Each frame the component reads the stack count, creates its overlay the first time it is needed
 * and reapplies the appearance only when the count changes. The overlay is removed when stacks
 * reach zero, the model is missing or replaced, or the component is disabled or destroyed.
 */
#nullable enable

using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger {
    /// <summary>Per-body frost overlay whose appearance follows the current Frost Arrows or Hypothermia stacks.</summary>
    public sealed class DrowFrostVisual : MonoBehaviour {
        /// <summary>
        /// Shared by every instance; stays null when the bundled material is missing, and then
        /// LateUpdate never creates an overlay.
        /// </summary>
        private static Material? source;
        private CharacterBody? body;
        private TemporaryOverlayInstance? overlay;
        /// <summary>
        /// Starts at -1 so the first positive stack count always triggers Apply; Clear resets it so
        /// a new overlay is styled again.
        /// </summary>
        private int shownStacks = -1;

        internal static void Init() {
            Material? authored = DotaHeroPlugin.bundle.LoadAsset<Material>("DrowFrostOverlay");
            if (!authored) { Log.Error("Missing frost overlay material"); return; }
            // Take colour and textures from RoR2's frozen material.
            source = new Material(authored);
            Material? template = LegacyResourcesAPI.Load<Material>("Materials/matIsFrozen");
            if (template) {
                source.SetColor("_Color", template.GetColor("_Color"));
                if (template.GetTexture("_MainTex")) source.SetTexture("_MainTex", template.GetTexture("_MainTex"));
                // The frozen material's _NormalTex goes into this material's _BumpMap slot.
                if (template.GetTexture("_NormalTex")) source.SetTexture("_BumpMap", template.GetTexture("_NormalTex"));
            }
            CharacterBody.onBodyStartGlobal += Attach;
            // Bodies that started before the hook was added never raise onBodyStartGlobal, so they
            // are attached here; Attach skips bodies that already have the component.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) Attach(body);
        }

        private static void Attach(CharacterBody target) {
            if (!target.GetComponent<DrowFrostVisual>()) target.gameObject.AddComponent<DrowFrostVisual>();
        }

        private void Awake() => body = GetComponent<CharacterBody>();

        private void LateUpdate() {
            // The larger of the two counts is shown, e.g. Frost Arrows 2 and Hypothermia 4 gives
            // 4; a dead body or one without a health component counts as 0.
            int stacks = body && body.healthComponent && body.healthComponent.alive ?
                Mathf.Max(body.GetBuffCount(DrowRangerBuffs.FrostArrows), body.GetBuffCount(DrowRangerBuffs.Hypothermia)) : 0;
            CharacterModel? model = body && body!.modelLocator && body.modelLocator!.modelTransform ?
                body.modelLocator!.modelTransform!.GetComponent<CharacterModel>() : null;
            // An overlay bound to a different model than the current one is dropped here so that a
            // fresh overlay is attached to the current model below.
            if (stacks <= 0 || !model || overlay is not null && overlay!.assignedCharacterModel != model) Clear();
            if (stacks <= 0 || !model || !source) return;
            if (overlay is null) {
                overlay = TemporaryOverlayManager.AddOverlay(gameObject);
                overlay.originalMaterial = source!;
                // Alpha is not animated by the overlay system, so the look set by
                // DrowFrostAppearance stays as applied.
                overlay.animateShaderAlpha = false;
                overlay.AddToCharacterModel(model);
            }
            // Same count as last frame means no call, e.g. 3 then 3 again skips Apply.
            if (stacks != shownStacks) { DrowFrostAppearance.Apply(overlay!.materialInstance, stacks); shownStacks = stacks; }
        }

        private void Clear() {
            if (overlay is not null) {
                // A non-negative index means the manager still tracks the overlay, so it is
                // removed through the manager; otherwise the instance is destroyed directly.
                if (overlay.managerIndex >= 0) TemporaryOverlayManager.RemoveOverlay(overlay.managerIndex);
                else overlay.Destroy();
                overlay = null;
            }
            shownStacks = -1;
        }

        private void OnDisable() => Clear();

        private void OnDestroy() => Clear();
    }
}
