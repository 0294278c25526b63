/*
 * Retargets the game's native item display rules from a donor survivor onto this hero's two skins.
 * ItemDisplayAssets.Load gathers the donor's bind meshes into a dictionary.
 * ItemDisplaySetup.Install then copies the donor's rule set, renames each rule's child to a
 * prefixed anchor name, and calls ItemDisplayRig.Build, which creates one anchor per child name
 * and computes a bone-relative pose for each skin from bind-pose matrices. Install adds the
 * anchors to the model's ChildLocator so the copied rules find them, and Apply reparents every
 * anchor to the bones of the chosen skin.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DotaItemDisplays
{
    // One anchor per native item display child; each skin has its own
    // calibrated rest pose for it.
    public sealed class ItemDisplayRig : MonoBehaviour
    {
        /// <summary>
        /// Where an anchor sits for one skin: the bone it is parented to, plus its local position,
        /// rotation and scale under that bone.
        /// </summary>
        [Serializable] public struct Pose { public Transform bone; public Vector3 position, scale; public Quaternion rotation; }
        [Serializable] public sealed class Binding
        {
            /// <summary>
            /// alias is the donor child name; skins holds one Pose per skin, index 0 for the normal
            /// skin and 1 for the alternate.
            /// </summary>
            public string alias; public Transform anchor; public Pose[] skins;
        }

        public Binding[] bindings = Array.Empty<Binding>();
        public int currentSkin;

        public void Apply(int skin)
        {
            // Any value other than 1 selects skin 0, so 2 or -1 fall back to the normal pose.
            // Reparenting with worldPositionStays false makes the stored local values relative to
            // the new bone, and the anchor then follows that bone's animation.
            currentSkin = skin == 1 ? 1 : 0;
            foreach (Binding b in bindings)
            {
                Pose current = b.skins[currentSkin];
                b.anchor.SetParent(current.bone, false);
                b.anchor.localPosition = current.position;
                b.anchor.localRotation = current.rotation;
                b.anchor.localScale = current.scale;
            }
        }

        /// <summary>
        /// Only skins[0] and skins[1] are read. sourceAnchors must contain Head, FootL, FootR and
        /// every alias, or this throws. The rig is applied to skin 0 before it is returned.
        /// </summary>
        public static ItemDisplayRig Build(
            Transform root,
            Transform[] skins,
            Transform donorRoot,
            Dictionary<string, Transform> sourceAnchors,
            IEnumerable<string> aliases,
            bool sven,
            Dictionary<SkinnedMeshRenderer, Mesh> donorMeshes)
        {
            ItemDisplayRig rig = root.gameObject.AddComponent<ItemDisplayRig>();
            // The donor skeleton reads bind poses from the supplied meshes where present; the two
            // target skeletons use their renderers' own shared meshes.
            BindSkeleton donor = new BindSkeleton(donorRoot, donorMeshes);
            BindSkeleton[] target = new[] { new BindSkeleton(skins[0]), new BindSkeleton(skins[1]) };
            List<Binding> bindings = new List<Binding>();
            // A character's height sets its visual scale.
            float rigHeight = Height(donor, sourceAnchors["Head"], sourceAnchors["FootL"],
                sourceAnchors["FootR"]);
            // Each alias gets one new anchor named ItemDisplay_ plus the alias, which is the name
            // the rewritten rules look up.
            foreach (string alias in aliases)
            {
                if (!sourceAnchors.TryGetValue(alias, out Transform sourceAnchor) || !sourceAnchor)
                    throw new InvalidOperationException("Missing native item anchor: " + alias);
                Transform anchor = new GameObject("ItemDisplay_" + alias).transform;
                anchor.SetParent(root, false);
                Binding binding = new Binding { alias = alias, anchor = anchor, skins = new Pose[2] };
                // s is the skin index, and s == 1 is passed to Map as the alternate skin.
                for (int s = 0; s < 2; s++)
                {
                    BindSkeleton targetSkeleton = target[s];
                    Transform bone = Map(targetSkeleton, alias, sven, s == 1, out string sourceKey);
                    // The offset is measured from the donor anchor named by Map's origin key, so
                    // FootL items are measured from FootL and Finger22R items from HandR. If that
                    // key is absent, the anchor itself is used, giving a zero offset.
                    Transform sourceBone = sourceAnchors.TryGetValue(sourceKey, out Transform origin)
                        ? origin : sourceAnchor;
                    Matrix4x4 sourceMatrix = donor.Get(sourceAnchor);
                    // local is a pure translation in donor model space; the origin bone's rotation
                    // is not applied to it.
                    Vector3 local = sourceMatrix.GetColumn(3) - donor.Get(sourceBone).GetColumn(3);
                    // Ratio of bind-pose heights: a target height of 1.7 over a donor height of
                    // 1.5 gives about 1.13. It is recomputed per alias although it depends only on
                    // the skin.
                    float boneScale = Height(targetSkeleton, targetSkeleton.Find("head"), targetSkeleton.Find("ankle_L"), targetSkeleton.Find("ankle_R")) / rigHeight;
                    // Head items get 0.8 on non-sven models, and 1 or 1.15 (alternate skin) on
                    // sven; Chest gets 1.1. This factor scales only the item, not its offset,
                    // which uses boneScale alone.
                    float partScale = alias.StartsWith("Head", StringComparison.Ordinal)
                        ? (sven ? (s == 1 ? 1.15f : 1f) : 0.8f) : alias == "Chest" ? 1.1f : 1f;
                    float positionScale = boneScale * partScale;
                    // The target bone's bind matrix in model space; the final pose is expressed
                    // relative to it.
                    Matrix4x4 baseMatrix = targetSkeleton.Get(bone);
                    // Limb-mounted items turn with their own limb; all others
                    // keep the donor's rotation.
                    Quaternion frame = AnatomicalAlignment(alias, donor, sourceAnchors, targetSkeleton);
                    // The donor offset is turned by the limb alignment and scaled, then added to
                    // the target bone's position, all in model space.
                    Vector3 scaledPosition = (Vector3)baseMatrix.GetColumn(3) + frame * local * boneScale;
                    // Fixed per-model corrections in model-space units are added after scaling, so
                    // they do not grow with boneScale; non-sven heads, for example, drop 0.1 on Y.
                    if (alias.StartsWith("Head", StringComparison.Ordinal))
                        scaledPosition += new Vector3(0f, sven ? (s == 1 ? 0.01f : -0.05f) : -0.1f,
                            sven && s == 1 ? 0.04f : 0f);
                    if (alias == "Chest" || alias == "LeftJet")
                        scaledPosition += new Vector3(0f, sven ? -0.06f : -0.2f, -0.1f);
                    // The sign of the bone's X position pushes each upper arm outward: a bone at x
                    // = -0.2 moves by -0.15, one at x = 0.2 by +0.15.
                    if (sven && s == 1 && alias.StartsWith("UpperArm", StringComparison.Ordinal))
                        scaledPosition += new Vector3(Mathf.Sign(baseMatrix.m03) * 0.15f, 0.05f, 0f);
                    // The rotation is the donor anchor's rotation with the limb alignment applied
                    // after it. The scale is the donor's scale times boneScale times partScale.
                    Matrix4x4 composed = Matrix4x4.TRS(scaledPosition,
                        frame * sourceMatrix.rotation, sourceMatrix.lossyScale * positionScale);
                    // Multiplying by the inverse bone matrix turns the model-space pose into one
                    // local to the bone, which is what Apply assigns after reparenting.
                    Matrix4x4 relative = baseMatrix.inverse * composed;
                    binding.skins[s] = new Pose
                    {
                        bone = bone,
                        position = relative.GetColumn(3),
                        rotation = relative.rotation,
                        scale = relative.lossyScale
                    };
                }
                bindings.Add(binding);
            }
            rig.bindings = bindings.ToArray();
            rig.Apply(0);
            return rig;
        }

        // Head above the mean of both feet, taken from the bind pose so
        // animation does not affect it.
        static float Height(BindSkeleton skeleton, Transform head, Transform left,
            Transform right)
        {
            // m13 is the Y translation of each bind matrix; a head at 1.8 with feet at 0.1 and
            // 0.12 gives 1.69.
            float height = skeleton.Get(head).m13
                - (skeleton.Get(left).m13 + skeleton.Get(right).m13) * 0.5f;
            // A NaN, infinite or sub-0.1 height throws and aborts Build. The donor's value is the
            // divisor for boneScale.
            if (float.IsNaN(height) || float.IsInfinity(height) || height < 0.1f)
                throw new InvalidOperationException(
                    "Invalid item display bind-pose height: " + height);
            return height;
        }

        // Rotation that turns the donor limb's direction onto the target
        // limb's direction; anchors off the limbs get none.
        static Quaternion AnatomicalAlignment(string alias, BindSkeleton donor,
            Dictionary<string, Transform> anchors, BindSkeleton target)
        {
            // up names the donor anchor the limb vector starts from and parent the one it ends at;
            // targetUp and targetParent are the matching target bones. Hands and fingers take the
            // forearm's direction, and feet take the calf's.
            string up, parent, targetUp, targetParent;
            switch (alias)
            {
                case "UpperArmL": up = "UpperArmL"; parent = "LowerArmL"; targetUp = "bicep_L"; targetParent = "elbow_L"; break;
                case "UpperArmR": up = "UpperArmR"; parent = "LowerArmR"; targetUp = "bicep_R"; targetParent = "elbow_R"; break;
                case "LowerArmL":
                case "HandL": up = "LowerArmL"; parent = "HandL"; targetUp = "elbow_L"; targetParent = "wrist_L"; break;
                case "LowerArmR":
                case "Finger22R":
                case "Finger42R":
                case "HandR": up = "LowerArmR"; parent = "HandR"; targetUp = "elbow_R"; targetParent = "wrist_R"; break;
                case "ThighL": up = "ThighL"; parent = "CalfL"; targetUp = "thigh_L"; targetParent = "knee_L"; break;
                case "ThighR": up = "ThighR"; parent = "CalfR"; targetUp = "thigh_R"; targetParent = "knee_R"; break;
                case "CalfL":
                case "FootL": up = "CalfL"; parent = "FootL"; targetUp = "knee_L"; targetParent = "ankle_L"; break;
                case "CalfR":
                case "FootR": up = "CalfR"; parent = "FootR"; targetUp = "knee_R"; targetParent = "ankle_R"; break;
                // Every other alias, such as Head, Chest or the weapon anchors, gets identity, so
                // its donor rotation is kept.
                default: return Quaternion.identity;
            }
            // Indexing anchors throws KeyNotFoundException if the donor locator lacks one of these
            // limb anchors.
            Vector3 sourceUp = donor.Get(anchors[parent]).GetColumn(3) - donor.Get(anchors[up]).GetColumn(3);
            // Maps the donor limb frame onto the target limb frame. A vector given relative to the
            // donor limb comes out relative to the target limb.
            return LimbFrame(target.Get(target.Find(targetParent)).GetColumn(3)
                - target.Get(target.Find(targetUp)).GetColumn(3)) * Quaternion.Inverse(LimbFrame(sourceUp));
        }

        /// <summary>
        /// Builds a rotation whose up axis lies along the limb and whose forward axis is world
        /// forward with its along-limb part removed.
        /// </summary>
        static Quaternion LimbFrame(Vector3 along)
        {
            along.Normalize();
            Vector3 across = Vector3.ProjectOnPlane(Vector3.forward, along);
            // A limb pointing almost straight forward leaves a projection shorter than 0.1. For
            // along = (0,0,1) the projection of forward is zero, so world up is used and gives
            // (0,1,0).
            if (across.sqrMagnitude < 0.01f)
                across = Vector3.ProjectOnPlane(Vector3.up, along);
            return Quaternion.LookRotation(across.normalized, along);
        }

        /// <summary>
        /// Returns the target bone for an alias, and in sourceOrigin the donor anchor the offset is
        /// measured from, which defaults to the alias itself. Any alias not listed throws, so every
        /// child name in the donor's rules must be handled here.
        /// </summary>
        static Transform Map(BindSkeleton target, string alias, bool sven, bool alternate,
            out string sourceOrigin)
        {
            sourceOrigin = alias;
            switch (alias)
            {
                case "Head": return target.Find("head");
                case "HeadCenter": sourceOrigin = "Head"; return target.Find("head");
                case "Chest": return target.Find("spine2");
                case "Stomach": return target.Find("spine1");
                case "Pelvis": return target.Find("root");
                case "Base": sourceOrigin = "Pelvis"; return target.Find("root");
                case "ThighL": return target.Find("thigh_L");
                case "ThighR": return target.Find("thigh_R");
                case "CalfL": return target.Find("knee_L");
                case "CalfR": return target.Find("knee_R");
                case "FootL": return target.Find("ankle_L");
                case "FootR": return target.Find("ankle_R");
                case "UpperArmL": return target.Find("bicep_L");
                case "UpperArmR": return target.Find("bicep_R");
                case "LowerArmL": return target.Find("elbow_L");
                case "LowerArmR": return target.Find("elbow_R");
                case "HandL": return target.Find("wrist_L");
                case "HandR": return target.Find("wrist_R");
                case "Finger22R":
                case "Finger42R":
                    sourceOrigin = "HandR"; return target.Find("wrist_R");
                case "GunL":
                case "GunR":
                    sourceOrigin = alias == "GunL" ? "HandL" : "HandR";
                    // Gun anchors follow the sword on sven and otherwise the bow of the selected
                    // skin, while their offset is measured from the donor's hand.
                    return target.Find(sven ? "sword_1" : alternate ? "drow_arcana_weapon_0" : "Bow1_0");
                case "LeftJet":
                    sourceOrigin = "Chest";
                    return target.Find("spine2");
                case "BowHinge1L":
                case "BowHinge1R":
                case "BowHinge2L":
                case "BowHinge2R":
                case "BowBase":
                case "Muzzle":
                    // All bow parts are measured from BowBase, so they keep their donor spacing
                    // around the bow bone.
                    sourceOrigin = "BowBase";
                    return target.Find(alternate ? "drow_arcana_weapon_0" : "Bow1_0");
            }
            throw new InvalidOperationException("Unmapped native item attachment: " + alias);
        }

        /// <summary>
        /// Caches each bone's bind-pose matrix relative to the model root, plus a name lookup of
        /// every transform under the model.
        /// </summary>
        sealed class BindSkeleton
        {
            readonly Transform root;
            readonly Dictionary<Transform, Matrix4x4> matrices = new Dictionary<Transform, Matrix4x4>();
            readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>(StringComparer.Ordinal);
            // Override meshes stand in for a renderer's shared mesh when
            // reading bind poses.
            public BindSkeleton(Transform model, Dictionary<SkinnedMeshRenderer, Mesh> overrides = null)
            {
                root = model;
                // The first transform found with a name wins, starting with the model root, so a
                // duplicate name resolves to the one reached first.
                foreach (Transform bone in model.GetComponentsInChildren<Transform>(true))
                    if (!bones.ContainsKey(bone.name))
                        bones.Add(bone.name, bone);
                foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // A renderer with neither an override nor a shared mesh is skipped.
                    Mesh mesh = overrides != null && overrides.TryGetValue(renderer, out Mesh native)
                        ? native : renderer.sharedMesh;
                    if (!mesh)
                        continue;
                    Matrix4x4[] poses = mesh.bindposes;
                    // The inverse bind pose is the bone's matrix in renderer space at bind time,
                    // and premultiplying by the renderer's transform relative to the model gives
                    // model space. The loop stops at the shorter of the two arrays, and the first
                    // renderer that lists a bone sets its matrix.
                    Matrix4x4 meshRoot = model.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    for (int i = 0; i < renderer.bones.Length && i < poses.Length; i++)
                        if (renderer.bones[i] && !matrices.ContainsKey(renderer.bones[i]))
                            matrices.Add(renderer.bones[i], meshRoot * poses[i].inverse);
                }
            }
            public Transform Find(string name)
            {
                if (!bones.TryGetValue(name, out Transform result))
                    throw new InvalidOperationException("Missing item attachment bone: " + root.name + "/" + name);
                return result;
            }
            /// <summary>
            /// A bone without a bind pose uses its parent's matrix times its current local
            /// transform. This recurses until it reaches a bone with a bind matrix or the root,
            /// which is identity. A null bone or one outside the model throws.
            /// </summary>
            public Matrix4x4 Get(Transform bone)
            {
                if (matrices.TryGetValue(bone, out Matrix4x4 exact))
                    return exact;
                if (bone == root) return Matrix4x4.identity;
                if (!bone || !bone.IsChildOf(root)) throw new InvalidOperationException("Item attachment is outside model");
                return Get(bone.parent) * Matrix4x4.TRS(bone.localPosition, bone.localRotation, bone.localScale);
            }
        }
    }

    // Copies the donor's item display rules and points them at the rig's anchors.
    internal static class ItemDisplaySetup
    {
        /// <summary>
        /// Throws if the donor has no rule set or the mesh dictionary is empty. The donor's
        /// ChildLocator supplies the source anchors, and a later pair with a repeated name
        /// overwrites an earlier one.
        /// </summary>
        internal static void Install(CharacterModel model, GameObject normal, GameObject alternate,
            CharacterModel donor, bool sven, Dictionary<SkinnedMeshRenderer, Mesh> meshes)
        {
            if (!donor || !donor.itemDisplayRuleSet)
                throw new InvalidOperationException("Native survivor item display rules missing");
            ChildLocator locator = donor.GetComponent<ChildLocator>();
            var sources = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (ChildLocator.NameTransformPair pair in locator.transformPairs)
                sources[pair.name] = pair.transform;

            // The rule set is instantiated, and its group and rule arrays are cloned before
            // editing, so the renamed child names end up in the copy that is assigned to this
            // model.
            ItemDisplayRuleSet rules = UnityEngine.Object.Instantiate(donor.itemDisplayRuleSet);
            rules.name = model.name + "ItemDisplayRules";
            var aliases = new HashSet<string>(StringComparer.Ordinal);
            ItemDisplayRuleSet.KeyAssetRuleGroup[] groups =
                (ItemDisplayRuleSet.KeyAssetRuleGroup[])rules.keyAssetRuleGroups.Clone();
            for (int g = 0; g < groups.Length; g++)
            {
                ItemDisplayRule[] nativeRules = groups[g].displayRuleGroup.rules;
                if (nativeRules == null)
                    continue;
                ItemDisplayRule[] copy = (ItemDisplayRule[])nativeRules.Clone();
                // Each non-empty childName is recorded as an alias and prefixed, so Head becomes
                // ItemDisplay_Head, the name of the anchor Build creates. Rules with no child name
                // are left as they are.
                for (int r = 0; r < copy.Length; r++)
                    if (!string.IsNullOrEmpty(copy[r].childName))
                    {
                        aliases.Add(copy[r].childName);
                        copy[r].childName = "ItemDisplay_" + copy[r].childName;
                    }
                groups[g].displayRuleGroup.rules = copy;
            }
            rules.keyAssetRuleGroups = groups;

            if (meshes == null || meshes.Count == 0)
                throw new InvalidOperationException("Native item display calibration meshes missing");
            ItemDisplayRig rig = ItemDisplayRig.Build(model.transform,
                new[] { normal.transform, alternate.transform }, donor.transform, sources, aliases, sven, meshes);
            // Each anchor is added under its prefixed name for the copied rules. It is also
            // registered under the bare alias, either replacing an existing pair of that name or
            // appended, so other lookups of that child resolve to the anchor too.
            ChildLocator childLocator = model.GetComponent<ChildLocator>();
            var pairs = new List<ChildLocator.NameTransformPair>(childLocator.transformPairs);
            foreach (ItemDisplayRig.Binding binding in rig.bindings)
            {
                pairs.Add(new ChildLocator.NameTransformPair
                {
                    name = "ItemDisplay_" + binding.alias,
                    transform = binding.anchor
                });
                // The existing Muzzle child is kept as it is.
                if (binding.alias == "Muzzle")
                    continue;
                // FindIndex replaces only the first pair with that name.
                int existing = pairs.FindIndex(p => p.name == binding.alias);
                ChildLocator.NameTransformPair canonical = new ChildLocator.NameTransformPair
                {
                    name = binding.alias, transform = binding.anchor
                };
                if (existing >= 0)
                    pairs[existing] = canonical;
                else
                    pairs.Add(canonical);
            }
            // The locator and rule set are assigned only here, so an exception from Build leaves
            // the model unchanged.
            childLocator.transformPairs = pairs.ToArray();
            model.itemDisplayRuleSet = rules;
            Debug.Log("[" + model.name + "] item displays: " + groups.Length + " native groups, "
                + rig.bindings.Length + " animated anchors, two skins");
        }
    }

    // Collects the meshes a skin swaps in, loading missing ones by address.
    internal static class ItemDisplayAssets
    {
        /// <summary>
        /// This coroutine must finish filling meshes before Install runs, because Install throws on
        /// an empty dictionary. Only replacements on skinned renderers are used, keyed by renderer,
        /// and a later replacement for the same renderer overwrites an earlier one.
        /// </summary>
        internal static System.Collections.IEnumerator Load(SkinDefParams skin,
            Dictionary<SkinnedMeshRenderer, Mesh> meshes)
        {
            if (!skin)
                throw new InvalidOperationException("Native item display calibration skin missing");
            foreach (SkinDefParams.MeshReplacement replacement in skin.meshReplacements)
                if (replacement.renderer is SkinnedMeshRenderer renderer)
                {
                    Mesh mesh = replacement.mesh;
                    if (!mesh)
                    {
                        // A replacement without a loaded mesh is fetched by its address. Yielding
                        // the handle suspends the coroutine until the load completes, and a null
                        // result throws.
                        AsyncOperationHandle<Mesh> handle =
                            Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress);
                        yield return handle;
                        mesh = handle.Result;
                    }
                    if (!mesh)
                        throw new InvalidOperationException("Native item display bind mesh missing: "
                            + renderer.name);
                    meshes[renderer] = mesh;
                }
        }
    }
}
