// Stand-in for the game's projectile system (RoR2.Projectile): ProjectileManager spawns a projectile
// prefab with owner, team, damage, crit and speed; ProjectileController spawns the ghost and tells it
// when the projectile is destroyed; ProjectileSimple moves the projectile and ends it after its lifetime.
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public float speedOverride;
        public bool useSpeedOverride;
        public DamageTypeCombo? damageTypeOverride;
    }

    public partial class ProjectileManager
    {
        public static ProjectileManager instance { get; } = new ProjectileManager();

        // One process is both client and server here, so a client's fire request is served at once.
        public void FireProjectile(FireProjectileInfo info) => FireProjectileImmediateServer(info);

        public GameObject FireProjectileImmediateServer(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return null;
            var rotation = info.rotation;
            if (rotation.x == 0f && rotation.y == 0f && rotation.z == 0f && rotation.w == 0f) rotation = Quaternion.identity;
            var go = UnityEngine.Object.Instantiate(info.projectilePrefab, info.position, rotation);
            var controller = go.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = info.owner;
                controller.procChainMask = info.procChainMask;
                var ownerTeam = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
                if (!controller.teamFilter) controller.teamFilter = go.GetComponent<TeamFilter>();
                if (!controller.teamFilter) controller.teamFilter = go.AddComponent<TeamFilter>();
                if (ownerTeam) controller.teamFilter.teamIndex = ownerTeam.teamIndex;
            }
            var damage = go.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.crit = info.crit;
                damage.force = info.force;
                damage.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            var simple = go.GetComponent<ProjectileSimple>();
            if (simple && info.useSpeedOverride) simple.desiredForwardSpeed = info.speedOverride;
            if (NetworkServer.active && go.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(go);
            return go;
        }
    }

    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public TeamFilter teamFilter;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public GameObject ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        public Transform ghostTransformAnchor;
        public string startSound;
        public ProjectileGhostController ghost { get; private set; }
        public event Action<ProjectileController> onInitialized;

        private void Awake()
        {
            if (!teamFilter) teamFilter = GetComponent<TeamFilter>();
        }

        private void Start()
        {
            // The game's ProjectileController plays startSound when the projectile starts, but
            // this stub never reads startSound.
            if (ghostPrefab)
            {
                var anchor = ghostTransformAnchor ? ghostTransformAnchor : transform;
                var go = Instantiate(ghostPrefab, anchor.position, anchor.rotation);
                ghost = go.GetComponent<ProjectileGhostController>();
                if (!ghost) ghost = go.AddComponent<ProjectileGhostController>();
                ghost.authorityTransform = anchor;
            }
            onInitialized?.Invoke(this);
        }

        private void OnDestroy()
        {
            if (ghost) ghost.OnParentDestroyed();
        }
    }

    public partial class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        public UnityEvent ParentProjectileDestroyedEvent;

        private void LateUpdate()
        {
            if (authorityTransform) transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation);
        }

        internal void OnParentDestroyed()
        {
            authorityTransform = null;
            ParentProjectileDestroyedEvent?.Invoke();
            Destroy(gameObject);
        }
    }

    public partial class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        public bool enableVelocityOverLifetime;
        public bool oscillate;
        public float stopwatch;

        /// <summary>
        /// enableVelocityOverLifetime and oscillate are ignored here, so the projectile flies
        /// straight at one speed. The game's ProjectileSimple uses these fields to change the speed
        /// over the lifetime and to sway the projectile.
        /// </summary>
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<Rigidbody>();
            if (body && !body.isKinematic) body.velocity = transform.forward * desiredForwardSpeed;
            else transform.position += transform.forward * desiredForwardSpeed * dt;
            stopwatch += dt;
            if (stopwatch > lifetime) Destroy(gameObject);
        }
    }

    public partial class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public partial class ProjectileSingleTargetImpact : MonoBehaviour
    {
        public GameObject impactEffect;
        public NetworkSoundEventDef hitSound;
        public NetworkSoundEventDef enemyHitSound;
        public string hitSoundString;
        public string enemyHitSoundString;
    }

    public partial class ProjectileSteerTowardTarget : MonoBehaviour { }

    public partial class ProjectileDirectionalTargetFinder : MonoBehaviour { }
}
