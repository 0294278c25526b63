#nullable enable

using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using DotaHero.Modules;

namespace DotaHero.DrowRanger {
    /// <summary>Server-owned eight-second glacier slab that lifts its caster and pushes nearby enemies away.</summary>
    public sealed class DrowGlacier : MonoBehaviour {
        private static GameObject? prefab;
        /// <summary>
        /// Stand point is local to the slab; the caster is placed at spawn point plus this offset.
        /// </summary>
        private static Vector3 standPoint;
        private static readonly Dictionary<CharacterBody, DrowGlacier> owned = new Dictionary<CharacterBody, DrowGlacier>();
        private CharacterBody? owner;
        private float expires;

        internal static void Init() {
            GameObject template = new GameObject("DrowGlacierTemplate");
            template.layer = LayerIndex.world.intVal;
            template.AddComponent<NetworkIdentity>();
            template.AddComponent<DrowGlacier>();
            GameObject? visual = DotaHeroPlugin.bundle.LoadAsset<GameObject>("DrowGlacierVisual");
            if (!visual) throw new System.InvalidOperationException("Drow glacier asset is missing; install the matching 0.2.1 bundle.");
            GameObject slab = Object.Instantiate(visual, template.transform);
            standPoint = slab.transform.Find("StandPoint").localPosition;
            // The whole slab counts as world geometry.
            foreach (Transform child in template.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = LayerIndex.world.intVal;
            // Cloned as a networked prefab and registered so clients can spawn it; the template
            // itself is discarded.
            prefab = PrefabAPI.InstantiateClone(template, "DrowGlacierNetwork", true);
            Object.DestroyImmediate(template); ContentPacks.networkedObjectPrefabs.Add(prefab);
        }

        internal static bool TryPlace(CharacterBody body) {
            Vector3 point;
            if (!NetworkServer.active || !body || !prefab || !FindPlacement(body, out point)) return false;
            GameObject instance = Object.Instantiate(prefab, point, Quaternion.identity);
            DrowGlacier glacier = instance.GetComponent<DrowGlacier>();
            glacier.owner = body;
            glacier.expires = Time.time + 8f;
            NetworkServer.Spawn(instance);
            // Spawning the new slab before removing the previous one keeps a caster at one
            // glacier.
            if (owned.TryGetValue(body, out DrowGlacier? previous) && previous) NetworkServer.Destroy(previous!.gameObject);
            owned[body] = glacier;
            HashSet<HealthComponent> pushed = new HashSet<HealthComponent>();
            foreach (Collider collider in Physics.OverlapSphere(body.corePosition, 6f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                HurtBox hurt = collider.GetComponent<HurtBox>();
                HealthComponent? victim = hurt ? hurt.healthComponent : null;
                // The set stops a multi-hurtbox enemy from being pushed more than once.
                if (victim && victim.body && victim.body.teamComponent && victim.body.teamComponent.teamIndex != body.teamComponent.teamIndex && pushed.Add(victim)) {
                    DrowCombat.Push(victim, victim.body.corePosition - body.corePosition, 15f);
                }
            }
            // Move the caster onto the slab's stand point.
            TeleportHelper.TeleportBodyArgs teleport = new TeleportHelper.TeleportBodyArgs {
                body = body, targetPosition = point + standPoint, resetStateMachines = false, teleportMinions = false,
            };
            // A body owned by a client must be teleported by that client, so the server sends an
            // RPC instead.
            if (Util.HasEffectiveAuthority(body.gameObject)) TeleportHelper.TeleportBody(teleport);
            else body.CallRpcTeleportWithLocalAuthority(teleport);
            DrowPresentation.Spawn(DrowPresentation.Explosion, point + standPoint, 0.6f);
            return true;
        }

        private static bool FindPlacement(CharacterBody body, out Vector3 point) {
            Vector3 origin = body.footPosition;
            int mask = LayerIndex.world.mask;
            // Other glaciers and any character body obstruct a placement.
            bool Obstructs(Collider collider) =>
                collider.GetComponentInParent<DrowGlacier>() || collider.GetComponentInParent<CharacterBody>();
            return DrowGlacierGeometry.TryFind(origin, mask, Obstructs, out point,
                standPoint.y, body.radius,
                body.characterMotor ? body.characterMotor.capsuleHeight : 2f);
        }

        private void FixedUpdate() {
            if (!NetworkServer.active) return;
            // The glacier ends when it expires or its owner dies.
            if (!owner || !owner!.healthComponent || !owner.healthComponent!.alive ||
                Time.time >= expires) NetworkServer.Destroy(gameObject);
        }

        /// <summary>
        /// Only removes the entry if it still points to this glacier, so a replacement is not
        /// dropped.
        /// </summary>
        private void OnDestroy() { if (owner is not null && owned.TryGetValue(owner, out DrowGlacier? current) && current == this) owned.Remove(owner); }
    }
}
