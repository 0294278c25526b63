// Stand-in for the game's own assets that the plug-in loads by Addressables key (and the legacy
// Resources path of the frozen material). The host calls GameAssets.Register() once; each asset is
// built in code the first time its key is loaded.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public static class GameAssets
    {
        public const string HuntressBody = "RoR2/Base/Huntress/HuntressBody.prefab";
        public const string CommandoBody = "RoR2/Base/Commando/CommandoBody.prefab";
        public const string CommandoDefaultSkinParams = "RoR2/Base/Commando/skinCommandoDefault_params.asset";
        public const string HuntressArrow = "RoR2/Junk/Huntress/Arrow.prefab";
        public const string StandardShader = "RoR2/Base/Shaders/HGStandard.shader";
        public const string FrozenMaterial = "Materials/matIsFrozen";
        public const string MonsterBody = "RoR2/Base/Lemurian/LemurianBody.prefab";

        public static void Register()
        {
            Addressables.Register(HuntressBody, () => BuildHuntress());
            Addressables.Register(CommandoBody, () => BuildCommando());
            Addressables.Register(CommandoDefaultSkinParams, () => BuildCommandoSkinParams());
            Addressables.Register(HuntressArrow, () => BuildArrow());
            // The game loads this key as a shader asset; here the shader is looked up by name with
            // Shader.Find, which gives null when no such shader is in the build.
            Addressables.Register(StandardShader, () => Shader.Find("Hopoo Games/Deferred/Standard"));
            Addressables.Register(FrozenMaterial, () => BuildFrozenMaterial());
            Addressables.Register(MonsterBody, () => BuildMonster());
        }

        private static T Load<T>(string key) where T : UnityEngine.Object => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }

        private static Material StandardMaterial(string name, Color color)
        {
            var m = new Material(Load<Shader>(StandardShader)) { name = name };
            m.SetColor("_Color", color);
            return m;
        }

        // The common body: components of a playable or monster body, a ModelBase child holding the
        // model (feet at the capsule bottom) and a CameraPivot child.
        private static GameObject BuildBody(string name, string modelName, TeamIndex team, bool survivor, out GameObject model)
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            go.AddComponent<HealthComponent>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<KinematicCharacterMotor>();
            var direction = go.AddComponent<CharacterDirection>();
            go.AddComponent<Inventory>();
            var bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = go.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            go.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            var hurt = go.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weaponMachine };
            if (survivor)
            {
                go.AddComponent<CameraTargetParams>().cameraPivotTransform = Child(go.transform, "CameraPivot", new Vector3(0f, 0.6f, 0f));
                var locator = go.AddComponent<SkillLocator>();
                var slots = new GenericSkill[4];
                string[] slotNames = { "Primary", "Secondary", "Utility", "Special" };
                for (int i = 0; i < 4; i++)
                {
                    var def = ScriptableObject.CreateInstance<SkillDef>();
                    def.name = def.skillName = name.Replace("Body", "") + slotNames[i];
                    def.skillNameToken = def.skillName.ToUpperInvariant() + "_NAME";
                    def.activationStateMachineName = "Weapon";
                    def.activationState = new SerializableEntityStateType(typeof(Idle));
                    var family = ScriptableObject.CreateInstance<SkillFamily>();
                    family.name = def.skillName + "Family";
                    family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
                    slots[i] = go.AddComponent<GenericSkill>();
                    slots[i].skillName = def.skillName;
                    slots[i]._skillFamily = family;
                }
                locator.primary = slots[0]; locator.secondary = slots[1]; locator.utility = slots[2]; locator.special = slots[3];
                locator.allSkills = slots;
            }
            else Child(go.transform, "CameraPivot", new Vector3(0f, 0.6f, 0f));
            body.aimOriginTransform = Child(go.transform, "AimOrigin", new Vector3(0f, 0.5f, 0f));

            var modelBase = Child(go.transform, "ModelBase", new Vector3(0f, -1f, 0f));
            direction.targetTransform = modelBase;
            model = new GameObject(modelName);
            model.transform.SetParent(modelBase, false);
            var modelLocator = go.AddComponent<ModelLocator>();
            modelLocator.modelBaseTransform = modelBase;
            modelLocator.modelTransform = model.transform;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;

            // One hurtbox on the entityPrecise layer.
            var hurtBoxObject = Child(model.transform, "MainHurtbox", new Vector3(0f, 0.9f, 0f)).gameObject;
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            var capsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f; capsule.height = 1.8f; capsule.direction = 1;
            var group = model.AddComponent<HurtBoxGroup>();
            var box = hurtBoxObject.AddComponent<HurtBox>();
            box.healthComponent = go.GetComponent<HealthComponent>();
            box.hurtBoxGroup = group;
            box.isBullseye = true;
            box.indexInGroup = 0;
            group.hurtBoxes = new[] { box };
            group.mainHurtBox = box;
            group.bullseyeCount = 1;
            return go;
        }

        private static GameObject BuildHuntress()
        {
            var go = BuildBody("HuntressBody", "mdlHuntress", TeamIndex.Player, true, out var model);
            go.AddComponent<HuntressTracker>();
            var body = go.GetComponent<CharacterBody>();
            body.baseMaxHealth = 90f; body.levelMaxHealth = 27f;
            var locator = model.AddComponent<ChildLocator>();
            locator.transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = Child(model.transform, "head", new Vector3(0f, 1.5f, 0f)) },
                new ChildLocator.NameTransformPair { name = "BowMuzzle", transform = Child(model.transform, "BowMuzzle", new Vector3(0.3f, 1.3f, 0.4f)) },
            };
            return go;
        }

        // Commando: a crosshair, and a skinned model whose bind poses and child anchors the item
        // display rules refer to.
        private static GameObject BuildCommando()
        {
            var go = BuildBody("CommandoBody", "mdlCommandoDualies", TeamIndex.Player, true, out var model);
            var body = go.GetComponent<CharacterBody>();
            body.baseMaxHealth = 110f; body.levelMaxHealth = 33f;
            body._defaultCrosshairPrefab = BuildCrosshair();

            var m = model.transform;
            var positions = new Dictionary<Transform, Vector3>();
            Transform Bone(Transform parent, string name, Vector3 modelSpace)
            {
                var t = Child(parent, name, modelSpace - (positions.TryGetValue(parent, out var p) ? p : Vector3.zero));
                positions[t] = modelSpace;
                return t;
            }
            var root = Bone(m, "ROOT", Vector3.zero);
            var pelvis = Bone(root, "pelvis", new Vector3(0f, 0.95f, 0f));
            var thighL = Bone(pelvis, "thigh.l", new Vector3(0.15f, 0.9f, 0f));
            var calfL = Bone(thighL, "calf.l", new Vector3(0.15f, 0.5f, 0.02f));
            var footL = Bone(calfL, "foot.l", new Vector3(0.15f, 0.1f, 0f));
            var thighR = Bone(pelvis, "thigh.r", new Vector3(-0.15f, 0.9f, 0f));
            var calfR = Bone(thighR, "calf.r", new Vector3(-0.15f, 0.5f, 0.02f));
            var footR = Bone(calfR, "foot.r", new Vector3(-0.15f, 0.1f, 0f));
            var chest = Bone(pelvis, "chest", new Vector3(0f, 1.3f, 0f));
            var head = Bone(chest, "head", new Vector3(0f, 1.6f, 0f));
            var upperArmR = Bone(chest, "upper_arm.r", new Vector3(-0.25f, 1.4f, 0f));
            var lowerArmR = Bone(upperArmR, "lower_arm.r", new Vector3(-0.3f, 1.15f, 0.05f));
            var handR = Bone(lowerArmR, "hand.r", new Vector3(-0.3f, 0.9f, 0.15f));
            var gunR = Bone(handR, "gun.r", new Vector3(-0.3f, 0.9f, 0.35f));
            var bones = new[] { root, pelvis, thighL, calfL, footL, thighR, calfR, footR, chest, head, upperArmR, lowerArmR, handR, gunR };

            var rendererObject = Child(m, "CommandoMesh", Vector3.zero).gameObject;
            var renderer = rendererObject.AddComponent<SkinnedMeshRenderer>();
            // The mesh has one vertex per bone and no triangles, so it renders nothing; the game's
            // Commando model is a full skinned mesh.
            var mesh = new Mesh { name = "mdlCommandoDualies" };
            var vertices = new Vector3[bones.Length];
            var weights = new BoneWeight[bones.Length];
            var bindposes = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                vertices[i] = positions[bones[i]];
                weights[i] = new BoneWeight { boneIndex0 = i, weight0 = 1f };
                bindposes[i] = bones[i].worldToLocalMatrix * rendererObject.transform.localToWorldMatrix;
            }
            mesh.vertices = vertices; mesh.boneWeights = weights; mesh.bindposes = bindposes;
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            renderer.rootBone = root;
            renderer.sharedMaterial = StandardMaterial("matCommandoDualies", Color.white);

            var locator = model.AddComponent<ChildLocator>();
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (var (name, t) in new[] { ("Head", head), ("Chest", chest), ("Pelvis", pelvis), ("HandR", handR), ("ThighL", thighL),
                ("GunR", gunR), ("FootL", footL), ("FootR", footR), ("LowerArmR", lowerArmR), ("CalfL", calfL), ("MuzzleRight", gunR) })
                pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = t });
            locator.transformPairs = pairs.ToArray();

            var characterModel = model.GetComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On } };
            characterModel.mainSkinnedMeshRenderer = renderer;
            characterModel.itemDisplayRuleSet = BuildItemDisplayRules();
            return go;
        }

        private static GameObject BuildCrosshair()
        {
            var go = new GameObject("StandardCrosshair");
            var controller = go.AddComponent<CrosshairController>();
            var spread = new List<CrosshairController.SpritePosition>();
            foreach (var (name, dir) in new[] { ("Left", Vector3.left), ("Right", Vector3.right), ("Up", Vector3.up), ("Down", Vector3.down) })
                spread.Add(new CrosshairController.SpritePosition { target = Child(go.transform, name, dir * 10f), zeroPosition = dir * 10f, onePosition = dir * 30f });
            controller.spriteSpreadPositions = spread.ToArray();
            controller.maxSpreadAngle = 3f;
            return go;
        }

        private static ItemDisplayRuleSet BuildItemDisplayRules()
        {
            var set = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            set.name = "idrsCommando";
            var groups = new List<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            void Group(ItemDef key, params ItemDisplayRule[] rules) =>
                groups.Add(new ItemDisplayRuleSet.KeyAssetRuleGroup { keyAsset = key, displayRuleGroup = new DisplayRuleGroup { rules = rules } });
            ItemDef Item(string name) { var d = ScriptableObject.CreateInstance<ItemDef>(); d.name = name; return d; }
            ItemDisplayRule Rule(string display, string child, Vector3 pos, Vector3 angles, float scale)
            {
                // Each display prefab is a bare object with a MeshRenderer and no mesh, so it
                // shows nothing, unlike the game's modelled item displays.
                var prefab = new GameObject(display);
                prefab.AddComponent<MeshRenderer>();
                return new ItemDisplayRule { ruleType = ItemDisplayRuleType.ParentedPrefab, followerPrefab = prefab, childName = child,
                    localPos = pos, localAngles = angles, localScale = Vector3.one * scale };
            }
            Group(RoR2Content.Items.Bear, Rule("DisplayBear", "Chest", new Vector3(0f, 0.1f, -0.2f), new Vector3(0f, 180f, 0f), 0.3f));
            Group(Item("Syringe"), Rule("DisplaySyringe", "Head", new Vector3(0f, 0.25f, 0f), Vector3.zero, 0.2f));
            Group(Item("Crowbar"), Rule("DisplayCrowbar", "HandR", new Vector3(0f, 0.05f, 0.05f), new Vector3(90f, 0f, 0f), 0.4f));
            Group(Item("Hoof"), Rule("DisplayHoof", "ThighL", new Vector3(0f, -0.2f, 0f), Vector3.zero, 0.25f),
                new ItemDisplayRule { ruleType = ItemDisplayRuleType.LimbMask, limbMask = LimbFlags.LeftCalf });
            Group(Item("Feather"), Rule("DisplayFeather", "Pelvis", new Vector3(0.1f, 0f, -0.1f), Vector3.zero, 0.2f));
            Group(Item("Behemoth"), Rule("DisplayBehemoth", "GunR", new Vector3(0f, 0f, 0.1f), Vector3.zero, 0.15f));
            set.keyAssetRuleGroups = groups.ToArray();
            return set;
        }

        private static SkinDefParams BuildCommandoSkinParams()
        {
            var model = Load<GameObject>(CommandoBody).GetComponent<ModelLocator>().modelTransform;
            var renderer = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
            var p = ScriptableObject.CreateInstance<SkinDefParams>();
            p.name = "skinCommandoDefault_params";
            p.rendererInfos = model.GetComponent<CharacterModel>().baseRendererInfos;
            p.meshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = renderer, mesh = renderer.sharedMesh } };
            return p;
        }

        private static GameObject BuildArrow()
        {
            var ghost = new GameObject("ArrowGhost");
            ghost.AddComponent<ProjectileGhostController>();
            ghost.AddComponent<TrailRenderer>();

            var go = new GameObject("Arrow");
            go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            var filter = go.AddComponent<TeamFilter>();
            var controller = go.AddComponent<ProjectileController>();
            controller.teamFilter = filter;
            controller.ghostPrefab = ghost;
            controller.startSound = "Play_huntress_m1_shoot";
            go.AddComponent<ProjectileDamage>();
            var simple = go.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = 100f;
            simple.lifetime = 5f;
            var rigidbody = go.AddComponent<Rigidbody>();
            rigidbody.useGravity = false;
            go.AddComponent<SphereCollider>().radius = 0.2f;
            var impact = go.AddComponent<ProjectileSingleTargetImpact>();
            impact.hitSoundString = impact.enemyHitSoundString = "Play_huntress_m1_impact";
            return go;
        }

        private static Material BuildFrozenMaterial()
        {
            var m = StandardMaterial("matIsFrozen", new Color(0.55f, 0.8f, 1f, 0.6f));
            // The frozen material gets unfilled 4×4 textures here, unlike the game's authored
            // ones.
            m.SetTexture("_MainTex", new Texture2D(4, 4) { name = "texIsFrozen" });
            m.SetTexture("_NormalTex", new Texture2D(4, 4) { name = "texIsFrozenNormal" });
            return m;
        }

        // A plain monster to spawn as an enemy.
        private static GameObject BuildMonster()
        {
            var go = BuildBody("LemurianBody", "mdlLemurian", TeamIndex.Monster, false, out _);
            var body = go.GetComponent<CharacterBody>();
            body.baseMaxHealth = 80f; body.levelMaxHealth = 24f; body.baseDamage = 11f; body.levelDamage = 2.2f; body.baseArmor = 20f;
            return go;
        }
    }
}
