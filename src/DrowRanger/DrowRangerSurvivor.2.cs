namespace DotaHero.DrowRanger;

using DotaHero.Modules;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class DrowRangerSurvivor
{
    public const string PREFIX = "DROWRANGER_";

    public static GameObject bodyPrefab;
    public static GameObject displayPrefab;
    public static CharacterBody body;
    public static CharacterModel model;
    public static GameObject defaultVisual;

    /// <summary>
    /// Stops early when the model or the template body is missing, so no half-built survivor is
    /// registered.
    /// </summary>
    public static void Init(GameObject huntressBody = null)
    {
        DrowRangerAssets.Init();
        DrowPresentation.Init();
        if (!DrowRangerAssets.modelPrefab)
        {
            Log.Error("DrowRangerModel prefab missing from the asset bundle, aborting survivor.");
            return;
        }
        bodyPrefab = BuildBody(huntressBody);
        if (!bodyPrefab)
            return;
        displayPrefab = BuildDisplay();
        DrowRangerSkills.Init(bodyPrefab);
        // The value 101 sets where the survivor sits in the character select order.
        Content.CreateSurvivor(bodyPrefab, displayPrefab, UnityEngine.Color.white, PREFIX, null, 101f);
        Log.Info($"survivor registered: body={bodyPrefab.name}, display={displayPrefab.name}, " +
                 $"skills={bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily.variants.Length}");
    }

    /// <summary>
    /// Clones the template body and replaces its model, state machines and stats with this
    /// survivor's.
    /// </summary>
    private static GameObject BuildBody(GameObject original)
    {
        if (!original)
            original = AddressablesUtil.Load<GameObject>("RoR2/Base/Huntress/HuntressBody.prefab");
        if (!original)
        {
            Log.Error("HuntressBody not found in Addressables, cannot build Drow body.");
            return null;
        }
        var newPrefab = R2API.PrefabAPI.InstantiateClone(original, "DrowRangerBody");
        var modelLocator = newPrefab.GetComponent<ModelLocator>();
        var modelBase = modelLocator.modelBaseTransform;
        var tracker = newPrefab.GetComponent<HuntressTracker>();
        // The template's targeting component is removed so it does not run on this body.
        if (tracker)
            Object.DestroyImmediate(tracker);
        // State machines are cleared first so only "Body" and "Weapon" exist, which the Weapon
        // lookup in the skills relies on.
        Prefabs.ClearEntityStateMachines(newPrefab);
        Prefabs.AddMainEntityStateMachine(newPrefab, "Body", typeof(EntityStates.GenericCharacterMain), typeof(EntityStates.SpawnTeleporterState));
        Prefabs.AddEntityStateMachine(newPrefab, "Weapon");
        // The old model has to be destroyed before a new model transform is assigned.
        if (modelLocator.modelTransform)
            Object.DestroyImmediate(modelLocator.modelTransform.gameObject);
        var modelObj = new GameObject("DrowRangerModel");
        modelObj.transform.SetParent(modelBase, false);
        modelObj.transform.localPosition = Vector3.zero;
        modelObj.transform.localRotation = Quaternion.identity;
        modelObj.transform.localScale = Vector3.one * DrowRangerConfig.ModelScale.Value;
        defaultVisual = AttachVisual(modelObj.transform, DrowRangerAssets.modelPrefab, "Default");
        // Both visuals sit under one model root; the skins switch between them by enabling and
        // disabling each.
        var arcanaVisual = AttachVisual(modelObj.transform, DrowRangerAssets.arcanaPrefab, "Arcana");
        // This line runs without a null check, so the arcana prefab has to exist.
        arcanaVisual.AddComponent<DrowAnimatorDriver>();
        arcanaVisual.SetActive(false);
        modelLocator.modelTransform = modelObj.transform;
        // Must run after both visuals exist, because the skin setup finds them by the names
        // "Default" and "Arcana".
        model = SetupModel(modelObj, newPrefab);
        if (defaultVisual)
        {
            var animator = defaultVisual.GetComponent<Animator>();
            if (animator)
            {
                modelLocator.forcedAnimatorAtStart = animator;
                modelLocator.SetAnimator(animator);
            }
        }
        var charDir = newPrefab.GetComponent<CharacterDirection>();
        if (charDir)
        {
            charDir.targetTransform = modelBase;
            charDir.modelAnimator = defaultVisual ? defaultVisual.GetComponent<Animator>() : null;
        }
        body = newPrefab.GetComponent<CharacterBody>();
        SetupBody(newPrefab, body);
        newPrefab.AddComponent<DrowVoice>();
        // Aim origin at 1.45 units, placed under the scaled model so it scales with it.
        var aimOrigin = new GameObject("AimOrigin").transform;
        aimOrigin.SetParent(modelObj.transform, false);
        aimOrigin.localPosition = new Vector3(0f, 1.45f, 0f);
        body.aimOriginTransform = aimOrigin;
        var cameraPivot = newPrefab.transform.Find("CameraPivot");
        var cameraParams = newPrefab.GetComponent<CameraTargetParams>();
        if (cameraParams && cameraPivot)
            cameraParams.cameraPivotTransform = cameraPivot;
        Content.AddCharacterBodyPrefab(newPrefab);
        return newPrefab;
    }

    private static GameObject AttachVisual(Transform parent, GameObject prefab, string name)
    {
        if (!prefab)
            return null;
        var result = Object.Instantiate(prefab);
        result.name = name;
        result.transform.SetParent(parent, false);
        result.transform.localPosition = Vector3.zero;
        result.transform.localRotation = Quaternion.identity;
        result.transform.localScale = Vector3.one;
        return result;
    }

    private static Transform FindBone(Transform root, string boneName)
    {
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            if (string.Equals(transform.name, boneName, System.StringComparison.OrdinalIgnoreCase))
                return transform;
        return null;
    }

    /// <summary>
    /// Builds the child locator, renderers, hurtboxes and skins on the model root.
    /// </summary>
    private static CharacterModel SetupModel(GameObject root, GameObject bodyPrefab)
    {
        var childLocator = root.AddComponent<ChildLocator>();
        var pairs = new List<ChildLocator.NameTransformPair>();
        Transform AddTransform(string name, Vector3 localPos, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ? parent : root.transform, false);
            go.transform.localPosition = localPos;
            pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = go.transform });
            return go.transform;
        }
        var mainHurtbox = AddTransform("MainHurtbox", new Vector3(0f, 0.95f, 0f));
        var headHurtbox = AddTransform("HeadHurtbox", new Vector3(0f, 1.62f, 0f));
        AddTransform("Head", new Vector3(0f, 1.6f, 0f));
        AddTransform("Chest", new Vector3(0f, 1.25f, 0f));
        AddTransform("FootL", new Vector3(0.16f, 0.08f, 0f));
        AddTransform("FootR", new Vector3(-0.16f, 0.08f, 0f));
        // The muzzle follows the left wrist bone if it is present, otherwise a fixed offset in
        // front of the chest.
        var hand = defaultVisual ? FindBone(defaultVisual.transform, "wrist_L") : null;
        if (hand)
            AddTransform("Muzzle", Vector3.zero, hand);
        else
            AddTransform("Muzzle", new Vector3(0.25f, 1.3f, 0.45f));
        childLocator.transformPairs = pairs.ToArray();
        var characterModel = root.AddComponent<CharacterModel>();
        characterModel.body = bodyPrefab.GetComponent<CharacterBody>();
        characterModel.autoPopulateLightInfos = true;
        var rendererInfos = new List<CharacterModel.RendererInfo>();
        // Covers inactive renderers too, so the hidden arcana visual is included.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i])
                    materials[i] = Materials.ConvertDefaultShaderToHopoo(materials[i]);
            renderer.sharedMaterials = materials;
            rendererInfos.Add(new CharacterModel.RendererInfo
            {
                renderer = renderer,
                defaultMaterial = renderer.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                ignoreOverlays = false,
                hideOnDeath = false,
            });
        }
        characterModel.baseRendererInfos = rendererInfos.ToArray();
        characterModel.mainSkinnedMeshRenderer = root.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (defaultVisual && !defaultVisual.GetComponent<DrowAnimatorDriver>())
            defaultVisual.AddComponent<DrowAnimatorDriver>();
        var hurtBoxGroup = root.AddComponent<HurtBoxGroup>();
        var mainCapsule = mainHurtbox.gameObject.AddComponent<CapsuleCollider>();
        mainCapsule.center = Vector3.zero;
        mainCapsule.radius = 0.32f;
        mainCapsule.height = 1.5f;
        mainCapsule.direction = 1;
        var main = mainHurtbox.gameObject.AddComponent<HurtBox>();
        var headCollider = headHurtbox.gameObject.AddComponent<SphereCollider>();
        headCollider.radius = 0.2f;
        var head = headHurtbox.gameObject.AddComponent<HurtBox>();
        var healthComponent = bodyPrefab.GetComponent<HealthComponent>();
        // Hurtboxes have to sit on the precise entity layer to be hit.
        foreach (var hb in new[] { main, head })
        {
            hb.gameObject.layer = RoR2.LayerIndex.entityPrecise.intVal;
            hb.healthComponent = healthComponent;
            hb.hurtBoxGroup = hurtBoxGroup;
            hb.damageModifier = HurtBox.DamageModifier.Normal;
        }
        // The main box is the single bullseye, matching a bullseye count of 1, and the head is the
        // sniper target.
        main.isBullseye = true;
        main.indexInGroup = 0;
        head.isSniperTarget = true;
        head.indexInGroup = 1;
        hurtBoxGroup.hurtBoxes = new[] { main, head };
        hurtBoxGroup.mainHurtBox = main;
        hurtBoxGroup.bullseyeCount = 1;
        SetupDefaultSkin(root, characterModel);
        return characterModel;
    }

    /// <summary>
    /// Skin order matters: index 1 is arcana, which the projectile code checks.
    /// </summary>
    private static void SetupDefaultSkin(GameObject root, CharacterModel characterModel)
    {
        var skinController = root.AddComponent<ModelSkinController>();
        var variant = root.AddComponent<DrowModelVariant>();
        // Find throws if the "Default" or "Arcana" child is missing.
        variant.normal = root.transform.Find("Default").gameObject;
        variant.arcana = root.transform.Find("Arcana").gameObject;
        variant.muzzle = root.GetComponent<ChildLocator>()?.FindChild("Muzzle");
        var defaultSkin = R2API.Skins.CreateNewSkinDef(new R2API.SkinDefParamsInfo
        {
            Name = root.name + "DefaultSkin",
            NameToken = "DROWRANGER_SKIN_DEFAULT_NAME",
            Icon = DrowRangerAssets.portraitSprite,
            RootObject = root,
            RendererInfos = characterModel.baseRendererInfos,
            GameObjectActivations = new[]
            {
                new SkinDefParams.GameObjectActivation { gameObject = variant.normal, shouldActivate = true },
                new SkinDefParams.GameObjectActivation { gameObject = variant.arcana, shouldActivate = false },
            },
        });
        var arcanaSkin = R2API.Skins.CreateNewSkinDef(new R2API.SkinDefParamsInfo
        {
            Name = root.name + "ArcanaSkin",
            NameToken = "DROWRANGER_SKIN_ARCANA_NAME",
            Icon = DrowRangerAssets.arcanaPortraitSprite,
            RootObject = root,
            RendererInfos = characterModel.baseRendererInfos,
            GameObjectActivations = new[]
            {
                new SkinDefParams.GameObjectActivation { gameObject = variant.normal, shouldActivate = false },
                new SkinDefParams.GameObjectActivation { gameObject = variant.arcana, shouldActivate = true },
            },
        });
        skinController.skins = new[] { defaultSkin, arcanaSkin };
    }

    /// <summary>
    /// Base stats and per-level growth; move speed and jump power do not grow with level.
    /// </summary>
    private static void SetupBody(GameObject prefab, CharacterBody characterBody)
    {
        characterBody.baseNameToken = "DROWRANGER_NAME";
        characterBody.subtitleNameToken = "DROWRANGER_SUBTITLE";
        characterBody.portraitIcon = DrowRangerAssets.portrait;
        characterBody.baseMaxHealth = 110f;
        characterBody.levelMaxHealth = 33f;
        characterBody.baseRegen = 1.2f;
        characterBody.levelRegen = 0.24f;
        characterBody.baseArmor = 0f;
        characterBody.baseMaxShield = 0f;
        characterBody.baseDamage = 12f;
        characterBody.levelDamage = 2.4f;
        characterBody.baseAttackSpeed = 1f;
        characterBody.baseCrit = 1f;
        characterBody.baseMoveSpeed = 7f;
        characterBody.levelMoveSpeed = 0f;
        characterBody.baseJumpPower = 15f;
        characterBody.levelJumpPower = 0f;
        var motor = prefab.GetComponent<CharacterMotor>();
        if (motor)
            motor.jumpCount = 1;
    }

    private static GameObject BuildDisplay()
    {
        // A throwaway template is cloned so the display starts as an empty prefab, then the
        // template is destroyed.
        var template = new GameObject("DrowDisplayTemplate");
        var display = R2API.PrefabAPI.InstantiateClone(template, "DrowRangerDisplay", false);
        Object.DestroyImmediate(template);
        display.transform.localScale = Vector3.one * DrowRangerConfig.ModelScale.Value;
        var normal = AttachVisual(display.transform, DrowRangerAssets.modelPrefab, "Default");
        var arcana = AttachVisual(display.transform, DrowRangerAssets.arcanaPrefab, "Arcana");
        foreach (var visual in new[] { normal, arcana })
        {
            visual.AddComponent<DrowDisplayAnimator>();
            visual.AddComponent<DrowSecondaryMotion>();
        }
        // The display starts on the default skin, like the body.
        arcana.SetActive(false);
        var characterModel = display.AddComponent<CharacterModel>();
        var rendererInfos = new List<CharacterModel.RendererInfo>();
        foreach (var renderer in display.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i])
                    materials[i] = Materials.ConvertDefaultShaderToHopoo(materials[i]);
            renderer.sharedMaterials = materials;
            rendererInfos.Add(new CharacterModel.RendererInfo
            {
                renderer = renderer,
                defaultMaterial = renderer.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
            });
        }
        characterModel.baseRendererInfos = rendererInfos.ToArray();
        characterModel.mainSkinnedMeshRenderer = display.GetComponentInChildren<SkinnedMeshRenderer>(true);
        SetupDefaultSkin(display, characterModel);
        return display;
    }
}
