/*
 * Spawns a networked ice platform for Drow, knocks nearby enemies away and moves the body onto it.
 * Init must run first: it builds the networked prefab from a bundle asset and reads the StandPoint
 * offset shared by every instance. TryPlace, server only, finds a spot, spawns the glacier and
 * replaces any earlier one through the static owned map. Each instance destroys itself when its
 * owner is gone or dead, or after 8 seconds.
 */
using R2API;
using RoR2;
using EntityStates;
using RoR2.Networking;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger {
    public sealed class DrowGlacier : MonoBehaviour {
        private static GameObject prefab;
        private static readonly Dictionary<CharacterBody, DrowGlacier> owned = new Dictionary<CharacterBody, DrowGlacier>();
        /// <summary>
        /// Offset of the StandPoint child from the prefab root, read once in Init; its height is
        /// also passed to the placement search.
        /// </summary>
        private static Vector3 standPoint;
        private CharacterBody owner;
        private float expires;

        internal static void Init() {
            var template = new GameObject("DrowGlacierTemplate");
            template.layer = LayerIndex.world.intVal;
            template.AddComponent<NetworkIdentity>();
            template.AddComponent<DrowGlacier>();
            GameObject source = DotaHeroPlugin.bundle.LoadAsset<GameObject>("DrowGlacierVisual");
            // Init throws when the asset is missing instead of leaving prefab unset.
            if (!source) throw new InvalidOperationException("Drow glacier asset is missing; install the matching 0.2.1 bundle.");
            GameObject visual = UnityEngine.Object.Instantiate(source, template.transform);
            DrowSourceVisual.Glacier(visual, DotaHeroPlugin.bundle.LoadAsset<GameObject>("DrowFrostExplosion"));
            standPoint = visual.transform.Find("StandPoint").localPosition;
            // Every child is moved to the world layer so world-masked queries, such as the arrow
            // sweeps, hit the glacier.
            foreach (Transform transform in template.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = LayerIndex.world.intVal;
            prefab = PrefabAPI.InstantiateClone(template, "DrowGlacierNetwork", true);
            // The template is discarded after cloning; only the registered network clone is
            // spawned.
            UnityEngine.Object.DestroyImmediate(template);
            DotaHero.Modules.ContentPacks.networkedObjectPrefabs.Add(prefab);
        }

        internal static bool TryPlace(CharacterBody body) {
            if (!NetworkServer.active || !body || !prefab || !FindPlacement(body, out Vector3 point)) return false;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
            DrowGlacier glacier = instance.GetComponent<DrowGlacier>();
            glacier.owner = body; glacier.expires = Time.time + 8f;
            NetworkServer.Spawn(instance);
            // Whenever the old glacier's OnDestroy runs, the map ends up on the new one: it either
            // removes the old entry before it is overwritten or finds the new entry and leaves it.
            if (owned.TryGetValue(body, out DrowGlacier old) && old) NetworkServer.Destroy(old.gameObject);
            owned[body] = glacier;
            HashSet<HealthComponent> pushed = new HashSet<HealthComponent>();
            // Enemies within 6 units of the body are pushed outward with force 15, each once, even
            // if they have several hurtboxes.
            foreach (Collider collider in Physics.OverlapSphere(body.corePosition, 6f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (health && health.body && health.body.teamComponent && health.body.teamComponent.teamIndex != body.teamComponent.teamIndex && pushed.Add(health))
                    DrowCombat.Push(health, health.body.corePosition - body.corePosition, 15f);
            }
            TeleportHelper.TeleportBodyArgs teleport = new TeleportHelper.TeleportBodyArgs {
                body = body, targetPosition = point + standPoint, resetStateMachines = false, teleportMinions = false
            };
            // Teleports directly when this side has authority over the body, otherwise asks the
            // authoritative client through an RPC.
            if (Util.HasEffectiveAuthority(body.gameObject)) TeleportHelper.TeleportBody(teleport);
            else body.CallRpcTeleportWithLocalAuthority(teleport);
            DrowPresentation.Spawn(DrowPresentation.Explosion, point + standPoint, .6f);
            return true;
        }

        private static bool FindPlacement(CharacterBody body, out Vector3 point) {
            Vector3 start = body.footPosition;
            int mask = LayerIndex.world.mask;
            // Placement tests ignore glaciers and bodies, so an old glacier or the caster does not
            // block the spot.
            Func<Collider, bool> ignored = c => c.GetComponentInParent<DrowGlacier>() || c.GetComponentInParent<CharacterBody>();
            return DrowGlacierGeometry.TryFind(start, mask, ignored, out point, standPoint.y,
                body.radius, body.characterMotor ? body.characterMotor.capsuleHeight : 2f);
        }
        private void FixedUpdate() {
            // Only the server destroys the glacier, once its owner is gone or dead or the 8 s
            // lifetime set in TryPlace runs out.
            if (NetworkServer.active && (!owner || !owner.healthComponent || !owner.healthComponent.alive || Time.time >= expires))
                NetworkServer.Destroy(gameObject);
        }
        /// <summary>
        /// ReferenceEquals compares the C# reference, so the entry is still removed for an owner
        /// that Unity already reports as destroyed.
        /// </summary>
        private void OnDestroy() { if (!ReferenceEquals(owner, null) && owned.TryGetValue(owner, out DrowGlacier stored) && stored == this) owned.Remove(owner); }
    }
}
