/*
 * Builds a narrower copy of the crosshair taken from the body prefab passed to Init, and sets how
 * a body's spread bloom grows and decays. Init clones that crosshair, halves each sprite's spread
 * offsets and X scale, and publishes the clone through Prefab; if no source crosshair is found,
 * Prefab stays unset. ConfigureBloom is independent and only writes bloom fields on the given
 * body.
 */
using R2API;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace DotaHero.DrowRanger {
    internal static class DrowCrosshair {
        /// <summary>
        /// Multiplier for every spread position and each sprite's X scale; 0.5 halves the gap, so a
        /// onePosition of (20,0,0) becomes (10,0,0).
        /// </summary>
        private const float SpacingScale = 0.5f;
        internal static GameObject Prefab { get; private set; }

        internal static void ConfigureBloom(CharacterBody body) {
            // Bloom maps 0..1 linearly onto 0..3, so a bloom of 0.5 gives 1.5; it decays over 0.35
            // s, scaled by attack speed.
            body.spreadBloomCurve = AnimationCurve.Linear(0f, 0f, 1f, 3f);
            body.spreadBloomDecayTime = 0.35f;
            body.spreadBloomDecayWithAttackSpeed = true;
        }

        internal static void Init(GameObject commandoBody) {
            GameObject original = commandoBody && commandoBody.GetComponent<CharacterBody>()
                ? commandoBody.GetComponent<CharacterBody>()._defaultCrosshairPrefab
                : null;
            if (!original) {
                Log.Warning("Commando crosshair unavailable; retaining the inherited crosshair.");
                return;
            }
            // The false argument leaves the clone unregistered for networking.
            GameObject clone = PrefabAPI.InstantiateClone(original, "DrowCompactCommandoCrosshair", false);
            foreach (CrosshairController controller in clone.GetComponentsInChildren<CrosshairController>(true)) {
                if (controller.spriteSpreadPositions == null) continue;
                for (int i = 0; i < controller.spriteSpreadPositions.Length; i++) {
                    // SpritePosition is a struct copied out here, so the changed copy must be
                    // written back at the end of the loop or the scaling is lost.
                    CrosshairController.SpritePosition position = controller.spriteSpreadPositions[i];
                    position.zeroPosition *= SpacingScale;
                    position.onePosition *= SpacingScale;
                    if (position.target) {
                        // Moves the sprite to its scaled zero-spread position at once, and narrows
                        // only its X scale so sprites keep their height.
                        position.target.localPosition = position.zeroPosition;
                        Vector3 scale = position.target.localScale;
                        position.target.localScale = new Vector3(scale.x * SpacingScale, scale.y, scale.z);
                    }
                    controller.spriteSpreadPositions[i] = position;
                }
            }
            Prefab = clone;
        }
    }
}
