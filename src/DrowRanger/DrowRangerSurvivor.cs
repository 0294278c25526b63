/*
 * Builds the playable survivor from a clone of the Huntress body and registers it. Init loads
 * assets and presentation, then BuildBody swaps the cloned Huntress model for a new root holding a
 * "Default" and an "Arcana" visual. SetupModel adds anchors, renderer data, hurtboxes and skins to
 * that root, and SetupBody sets names and stats. BuildDisplay then makes a separate lobby display
 * with the same two visuals and skins, and DrowRangerSkills fills the body's skill slots before
 * registration. The static fields are shared state: BuildBody must assign defaultVisual before
 * calling SetupModel, because SetupModel reads it to place the muzzle and add the animator driver.
 */
using KinematicCharacterController;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger
{
    internal static class DrowRangerSurvivor
    {
        /// <summary>
        /// Prepended to every language token key, both here and in DrowRangerTokens, so changing it
        /// renames every token at once.
        /// </summary>
        public const string PREFIX = "DROWRANGER_";
        public static GameObject bodyPrefab;
        public static GameObject displayPrefab;
        public static CharacterBody body;
        public static CharacterModel model;
        public static GameObject defaultVisual;
        /// <summary>
        /// All three parameters are optional. A null huntressBody is loaded from Addressables
        /// instead, and a null displayDonor means no item displays are installed.
        /// </summary>
        public static void Init(GameObject huntressBody = null, Dictionary<SkinnedMeshRenderer, Mesh> displaySkin = null, GameObject displayDonor = null)
        {
            // Assets must be loaded first, because BuildBody and BuildDisplay instantiate
            // DrowRangerAssets.modelPrefab and arcanaPrefab.
            DrowRangerAssets.Init();
            DrowPresentation.Init();
            if (!DrowRangerAssets.modelPrefab)
            {
                Log.Error("DrowRangerModel prefab missing from the asset bundle, aborting survivor.");
                return;
            }
            bodyPrefab = BuildBody(huntressBody, displaySkin, displayDonor);
            // BuildBody returns null when no Huntress body can be found, so the display, skills
            // and registration are all skipped.
            if (!bodyPrefab) return;
            displayPrefab = BuildDisplay();
            // Skills are set up only after the body exists, since they are attached to bodyPrefab;
            // the log line below then reads the primary skill family they fill.
            DrowRangerSkills.Init(bodyPrefab);
            Modules.Content.CreateSurvivor(bodyPrefab, displayPrefab, Color.white, PREFIX, null, 101f);
            Log.Info("survivor registered: body=" + bodyPrefab.name + ", display=" + displayPrefab.name
                + ", " + $"skills={bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily.variants.Length}");
        }
        private static GameObject BuildBody(GameObject original, Dictionary<SkinnedMeshRenderer, Mesh> displaySkin, GameObject displayDonor)
        {
            if (!original) original = Modules.AddressablesUtil.Load<GameObject>("RoR2/Base/Huntress/HuntressBody.prefab");
            if (!original) { Log.Error("HuntressBody not found in Addressables, cannot build Drow body."); return null; }
            // The third argument makes PrefabAPI register the clone as a networked prefab, which a
            // playable body needs.
            var clone = PrefabAPI.InstantiateClone(original, "DrowRangerBody", true);
            var locator = clone.GetComponent<ModelLocator>();
            var root = locator.modelBaseTransform;
            var tracker = clone.GetComponent<HuntressTracker>();
            if (tracker) UnityEngine.Object.DestroyImmediate(tracker);
            // The cloned Huntress state machines are discarded and rebuilt as a "Body" machine
            // plus an empty "Weapon" machine.
            Modules.Prefabs.ClearEntityStateMachines(clone);
            Modules.Prefabs.AddMainEntityStateMachine(clone, "Body", typeof(EntityStates.GenericCharacterMain), typeof(EntityStates.SpawnTeleporterState));
            Modules.Prefabs.AddEntityStateMachine(clone, "Weapon", null, null, true, true);
            // The Huntress model is removed immediately so that only the new root sits under
            // modelBaseTransform.
            if (locator.modelTransform) UnityEngine.Object.DestroyImmediate(locator.modelTransform.gameObject);
            var modelRoot = new GameObject("DrowRangerModel");
            modelRoot.transform.SetParent(root, false);
            modelRoot.transform.localPosition = Vector3.zero;
            modelRoot.transform.localRotation = Quaternion.identity;
            // Both visuals are parented under this root, so the configured ModelScale scales them
            // and every anchor created in SetupModel.
            modelRoot.transform.localScale = Vector3.one * DrowRangerConfig.ModelScale.Value;
            // Only the Arcana visual receives its DrowAnimatorDriver here and starts inactive; the
            // Default visual gets its driver later in SetupModel.
            defaultVisual = AttachVisual(modelRoot.transform, DrowRangerAssets.modelPrefab, "Default");
            // The names "Default" and "Arcana" are looked up by SetupSkins, so they cannot
            // change on their own.
            var arcanaVisual = AttachVisual(modelRoot.transform, DrowRangerAssets.arcanaPrefab, "Arcana");
            arcanaVisual.AddComponent<DrowAnimatorDriver>();
            arcanaVisual.SetActive(false);
            // SetupModel runs after defaultVisual is set, because it reads that field for the
            // wrist bone and the animator driver.
            locator.modelTransform = modelRoot.transform;
            model = SetupModel(modelRoot, clone);
            // Without a display donor the body is built with no item displays.
            if (displayDonor) DotaItemDisplays.ItemDisplaySetup.Install(model, defaultVisual, arcanaVisual,
                displayDonor.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>(), false, displaySkin);

            if (defaultVisual)
            {
                var animator = defaultVisual.GetComponent<Animator>();
                if (animator)
                {
                    // The Default visual's Animator is forced at start, so the locator animates
                    // that visual rather than the deactivated Arcana one.
                    locator.forcedAnimatorAtStart = animator;
                    locator.SetAnimator(animator);
                }
            }
            var characterDirection = clone.GetComponent<CharacterDirection>();
            if (characterDirection)
            {
                // Rotating modelBaseTransform turns both visuals together, whichever skin is
                // active.
                characterDirection.targetTransform = root;
                characterDirection.modelAnimator = defaultVisual ? defaultVisual.GetComponent<Animator>() : null;
            }
            body = clone.GetComponent<CharacterBody>();
            SetupBody(clone, body);
            clone.AddComponent<DrowVoice>();
            clone.AddComponent<DrowStatusVisual>();
            var aimOrigin = new GameObject("AimOrigin").transform;
            aimOrigin.SetParent(modelRoot.transform, false);
            // The offset is in the scaled model root's space. With a ModelScale of 1.2, for
            // example, the aim origin ends up about 1.74 world units above the root.
            aimOrigin.localPosition = new Vector3(0f, 1.45f, 0f);
            body.aimOriginTransform = aimOrigin;
            var cameraPivot = clone.transform.Find("CameraPivot");
            var cameraParams = clone.GetComponent<CameraTargetParams>();
            // The pivot is only reassigned when the clone still has both a CameraPivot child and
            // camera parameters.
            if (cameraParams && cameraPivot) cameraParams.cameraPivotTransform = cameraPivot;
            Modules.Content.AddCharacterBodyPrefab(clone);
            return clone;
        }
        /// <summary>
        /// Returns null for a missing prefab. Otherwise the local transform is reset so the visual
        /// sits on the parent origin, and the visual is renamed, because SetupSkins finds children
        /// by these names.
        /// </summary>
        private static GameObject AttachVisual(Transform parent, GameObject prefab, string name)
        {
            if (!prefab) return null;
            var instance = UnityEngine.Object.Instantiate(prefab);
            instance.name = name;
            instance.transform.SetParent(parent, false);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;
            return instance;
        }
        /// <summary>
        /// Searches the whole hierarchy, inactive objects included, and ignores case. It returns
        /// the first match or null.
        /// </summary>
        private static Transform FindBone(Transform root, string boneName)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, boneName, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }
        /// <summary>
        /// Pair creates an empty anchor under the root, or under a given parent, and records it by
        /// name in the ChildLocator; the locator's array is written once, after every anchor
        /// exists.
        /// </summary>
        private static CharacterModel SetupModel(GameObject root, GameObject bodyPrefab)
        {
            var locator = root.AddComponent<ChildLocator>();
            var pairs = new List<ChildLocator.NameTransformPair>();
            Transform Pair(string name, Vector3 localPos, Transform parent = null)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent ? parent : root.transform, false);
                go.transform.localPosition = localPos;
                pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = go.transform });
                return go.transform;
            }
            // These local positions are in unscaled model-root space, so they scale with
            // ModelScale.
            var mainHurtBox = Pair("MainHurtbox", new Vector3(0f, 0.95f, 0f));
            var headHurtBox = Pair("HeadHurtbox", new Vector3(0f, 1.62f, 0f));
            Pair("Head", new Vector3(0f, 1.6f, 0f));
            Pair("Chest", new Vector3(0f, 1.25f, 0f));
            Pair("FootL", new Vector3(0.16f, 0.08f, 0f));
            Pair("FootR", new Vector3(-0.16f, 0.08f, 0f));
            // When the Default visual has a wrist_L bone, the muzzle follows its animation;
            // otherwise it falls back to a fixed offset in front of the chest.
            var wrist = defaultVisual ? FindBone(defaultVisual.transform, "wrist_L") : null;
            if (wrist) Pair("Muzzle", Vector3.zero, wrist);
            else Pair("Muzzle", new Vector3(0.25f, 1.3f, 0.45f));
            locator.transformPairs = pairs.ToArray();
            var characterModel = root.AddComponent<CharacterModel>();
            characterModel.body = bodyPrefab.GetComponent<CharacterBody>();
            characterModel.autoPopulateLightInfos = true;

            var rendererInfos = new List<CharacterModel.RendererInfo>();
            // The search includes inactive objects, so renderers from the hidden Arcana visual
            // land in the same list; both skins then share baseRendererInfos.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                // Null material slots are skipped. The array is written back so the converted
                // materials replace those on the renderer.
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i]) materials[i] = Modules.Materials.ConvertDefaultShaderToHopoo(materials[i]);
                renderer.sharedMaterials = materials;
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false
                });
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            characterModel.mainSkinnedMeshRenderer = root.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // The component check keeps the Default visual to exactly one DrowAnimatorDriver.
            if (defaultVisual && !defaultVisual.GetComponent<DrowAnimatorDriver>()) defaultVisual.AddComponent<DrowAnimatorDriver>();
            var hurtBoxGroup = root.AddComponent<HurtBoxGroup>();
            var mainCollider = mainHurtBox.gameObject.AddComponent<CapsuleCollider>();
            mainCollider.center = Vector3.zero;
            mainCollider.radius = 0.32f;
            // The capsule lies along the Y axis (direction 1) and is centred on MainHurtbox at
            // 0.95. A height of 1.5 therefore spans about 0.2 to 1.7 in model space.
            mainCollider.height = 1.5f;
            mainCollider.direction = 1;
            var mainBox = mainHurtBox.gameObject.AddComponent<HurtBox>();
            var headCollider = headHurtBox.gameObject.AddComponent<SphereCollider>();
            headCollider.radius = 0.2f;
            var headBox = headHurtBox.gameObject.AddComponent<HurtBox>();
            var health = bodyPrefab.GetComponent<HealthComponent>();
            foreach (var hurtBox in new[] { mainBox, headBox })
            {
                // Both hurtboxes get the same layer, owner health, group and normal damage
                // modifier; only their roles differ below.
                hurtBox.gameObject.layer = LayerIndex.entityPrecise.intVal;
                hurtBox.healthComponent = health;
                hurtBox.hurtBoxGroup = hurtBoxGroup;
                hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            }
            // indexInGroup matches each box's position in hurtBoxes. The main box is the group's
            // single bullseye and the head box is the sniper target.
            mainBox.isBullseye = true;
            mainBox.indexInGroup = 0;
            headBox.isSniperTarget = true;
            headBox.indexInGroup = 1;
            hurtBoxGroup.hurtBoxes = new[] { mainBox, headBox };
            hurtBoxGroup.mainHurtBox = mainBox;
            hurtBoxGroup.bullseyeCount = 1;
            // Skins are created last, because they read the Muzzle anchor and the finished
            // baseRendererInfos.
            SetupSkins(root, characterModel);
            return characterModel;
        }
        /// <summary>
        /// Used for both the body model and the display. Each skin activates one child and
        /// deactivates the other; the children are found by the names given in AttachVisual.
        /// </summary>
        private static void SetupSkins(GameObject root, CharacterModel characterModel)
        {
            var skinController = root.AddComponent<ModelSkinController>();
            var variant = root.AddComponent<DrowModelVariant>();
            variant.normal = root.transform.Find("Default").gameObject;
            variant.arcana = root.transform.Find("Arcana").gameObject;
            // The display root never gets a ChildLocator, so its variant's muzzle is left unset.
            variant.muzzle = root.GetComponent<ChildLocator>()?.FindChild("Muzzle");
            skinController.skins = new SkinDef[]
            {
                R2API.Skins.CreateNewSkinDef(new R2API.SkinDefParamsInfo
                {
                    Name = root.name + "DefaultSkin",
                    NameToken = PREFIX + "SKIN_DEFAULT_NAME",
                    Icon = DrowRangerAssets.portraitSprite,
                    RootObject = root,
                    RendererInfos = characterModel.baseRendererInfos,
                    GameObjectActivations = new SkinDefParams.GameObjectActivation[]
                    {
                        new SkinDefParams.GameObjectActivation { gameObject = variant.normal, shouldActivate = true },
                        new SkinDefParams.GameObjectActivation { gameObject = variant.arcana, shouldActivate = false }
                    }
                }),
                R2API.Skins.CreateNewSkinDef(new R2API.SkinDefParamsInfo
                {
                    Name = root.name + "ArcanaSkin",
                    NameToken = PREFIX + "SKIN_ARCANA_NAME",
                    Icon = DrowRangerAssets.arcanaPortraitSprite,
                    RootObject = root,
                    RendererInfos = characterModel.baseRendererInfos,
                    GameObjectActivations = new SkinDefParams.GameObjectActivation[]
                    {
                        new SkinDefParams.GameObjectActivation { gameObject = variant.normal, shouldActivate = false },
                        new SkinDefParams.GameObjectActivation { gameObject = variant.arcana, shouldActivate = true }
                    }
                })
            };
        }
        /// <summary>
        /// Per-level values add to the base value for each level past the first. For example, max
        /// health is 110 at level 1 and 110 + 2 × 33 = 176 at level 3. Level move speed and level
        /// jump power are zero, so those stats never grow.
        /// </summary>
        private static void SetupBody(GameObject prefab, CharacterBody characterBody)
        {
            characterBody.baseNameToken = PREFIX + "NAME";
            characterBody.subtitleNameToken = PREFIX + "SUBTITLE";
            characterBody.portraitIcon = DrowRangerAssets.portrait;
            // Without a DrowCrosshair prefab, the crosshair inherited from the Huntress clone is
            // kept.
            if (DrowCrosshair.Prefab) characterBody._defaultCrosshairPrefab = DrowCrosshair.Prefab;
            DrowCrosshair.ConfigureBloom(characterBody);
            characterBody.hideCrosshair = false;
            characterBody.baseMaxHealth = 110f;
            characterBody.levelMaxHealth = 33f;
            characterBody.baseRegen = 1.2f;
            characterBody.levelRegen = 0.24f;
            characterBody.baseArmor = 0f;
            characterBody.baseMaxShield = 0f;
            characterBody.baseDamage = 12f;
            characterBody.levelDamage = 2.4f;
            characterBody.baseAttackSpeed = 1.0f;
            characterBody.baseCrit = 1f;
            characterBody.baseMoveSpeed = 7f;
            characterBody.levelMoveSpeed = 0f;
            characterBody.baseJumpPower = 15f;
            characterBody.levelJumpPower = 0f;
            var motor = prefab.GetComponent<CharacterMotor>();
            // A jumpCount of 1 allows a single jump.
            if (motor) motor.jumpCount = 1;
        }
        /// <summary>
        /// The display is cloned from a throwaway empty object without network registration, and
        /// the template is destroyed once cloned. It gets the same material conversion and skins as
        /// the body, but uses display animation components and has no hurtboxes or anchors.
        /// </summary>
        private static GameObject BuildDisplay()
        {
            var display = new GameObject("DrowDisplayTemplate");
            var clone = PrefabAPI.InstantiateClone(display, "DrowRangerDisplay", false);
            UnityEngine.Object.DestroyImmediate(display);
            clone.transform.localScale = Vector3.one * DrowRangerConfig.ModelScale.Value;
            var defaultDisplay = AttachVisual(clone.transform, DrowRangerAssets.modelPrefab, "Default");
            var arcanaDisplay = AttachVisual(clone.transform, DrowRangerAssets.arcanaPrefab, "Arcana");
            foreach (var visual in new[] { defaultDisplay, arcanaDisplay })
            {
                visual.AddComponent<DrowDisplayAnimator>();
                visual.AddComponent<DrowSecondaryMotion>();
            }
            arcanaDisplay.SetActive(false);
            var characterModel = clone.AddComponent<CharacterModel>();
            var rendererInfos = new List<CharacterModel.RendererInfo>();
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i]) materials[i] = Modules.Materials.ConvertDefaultShaderToHopoo(materials[i]);
                renderer.sharedMaterials = materials;
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false
                });
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            characterModel.mainSkinnedMeshRenderer = clone.GetComponentInChildren<SkinnedMeshRenderer>(true);
            SetupSkins(clone, characterModel);
            return clone;
        }
    }
}
