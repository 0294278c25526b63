/*
 * Switches a Drow model between its normal and arcana rigs whenever the skin controller applies a
 * skin. It keeps one rig active and points the model, locator and direction components at that
 * rig's Animator. Start reapplies the controller's current skin to cover a skin applied before
 * Awake subscribed.
 */
using UnityEngine;
using RoR2;

namespace DotaHero.DrowRanger
{
    /// <summary>Exclusively switches both the component subtree and Animator identity.</summary>
    public sealed class DrowModelVariant : MonoBehaviour
    {
        public GameObject normal, arcana;
        public Transform muzzle;
        private ModelSkinController controller;
        private void Awake()
        {
            controller = GetComponent<ModelSkinController>();
            if (controller) controller.onSkinApplied += Apply;
        }
        private void Start() { if (controller && controller.currentSkinIndex >= 0) Apply(controller.currentSkinIndex); }
        private void OnDestroy() { if (controller) controller.onSkinApplied -= Apply; }
        public void Apply(int index)
        {
            // Only skin index 1 with an arcana object assigned picks the arcana rig; every other
            // index shows the normal rig.
            bool second = index == 1 && arcana;
            normal.SetActive(!second); if (arcana) arcana.SetActive(second);
            var rig = GetComponent<DotaItemDisplays.ItemDisplayRig>(); if (rig) rig.Apply(index);
            var active = second ? arcana : normal;
            var animator = active.GetComponent<Animator>();
            var cm = GetComponent<CharacterModel>();
            if (cm)
            {
                cm.mainSkinnedMeshRenderer = active.GetComponentInChildren<SkinnedMeshRenderer>();
                var body = cm.body;
                if (body && body.modelLocator)
                {
                    // Setting both the start animator and the live animator lets the locator and
                    // character direction drive the rig that is now visible.
                    body.modelLocator.forcedAnimatorAtStart = animator;
                    body.modelLocator.SetAnimator(animator);
                    if (body.characterDirection) body.characterDirection.modelAnimator = animator;
                }
            }
            if (muzzle)
            {
                // Searches inactive children too and stops at the first bone with the matching
                // name; if none matches, the muzzle keeps its old parent.
                foreach (var t in active.GetComponentsInChildren<Transform>(true))
                    if (t.name == (second ? "drow_arcana_weapon_fore_end_end" : "wrist_L"))
                    { muzzle.SetParent(t, false); muzzle.localPosition = Vector3.zero; return; }
            }
        }
    }
}
