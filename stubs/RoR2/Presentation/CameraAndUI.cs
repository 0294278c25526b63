// Stand-in for the game's camera, crosshair, aim assist, console variables and legacy resource loading:
// CameraRigController lists the live rigs with their scene camera and leaves aim rays unchanged;
// Console holds the audio convars; LegacyResourcesAPI serves paths from the Addressables catalog.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public partial class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        /// <summary>
        /// Here the ray comes back unchanged with zero extra distance; in the game, when a camera
        /// rig follows the target, the ray is recast from the centre of that rig's camera and the
        /// extra distance covers the gap back to the original origin.
        /// </summary>
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            extraRaycastDistance = 0f;
            return originalAimRay;
        }
    }

    public partial class CameraTargetParams : MonoBehaviour
    {
        public Transform cameraPivotTransform;
    }

    public partial class HuntressTracker : MonoBehaviour { }

    public static partial class TrajectoryAimAssist
    {
        public static readonly FloatConVar aimTrajectoryAssistMinProjectileSpeed = new FloatConVar("aim_trajectory_assist_min_projectile_speed", 0f);
        public static readonly FloatConVar aimTrajectoryAssistProjectileDistanceScale = new FloatConVar("aim_trajectory_assist_projectile_distance_scale", 1f);

        /// <summary>
        /// The body is empty, so the aim ray is never changed; the game's version can bend the ray
        /// toward a target along the projectile's path.
        /// </summary>
        public static void ApplyTrajectoryAimAssist(ref Ray aimRay, float maxDistance, GameObject source, float strength = 1f) { }
    }

    public abstract partial class BaseConVar
    {
        public readonly string name;
        protected BaseConVar(string name) { this.name = name; Console.Register(this); }
        public abstract string GetString();
        public abstract void SetString(string value);
    }

    public partial class StringConVar : BaseConVar
    {
        public string value;
        public StringConVar(string name, string defaultValue) : base(name) => value = defaultValue;
        public override string GetString() => value;
        public override void SetString(string newValue) => value = newValue;
    }

    public partial class FloatConVar : BaseConVar
    {
        public float value;
        public FloatConVar(string name, float defaultValue) : base(name) => value = defaultValue;
        public override string GetString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public override void SetString(string newValue) =>
            float.TryParse(newValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    // The game's console; the host adds it to a GameObject so that `Console.instance` is live.
    public partial class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        private static readonly Dictionary<string, BaseConVar> convars = new Dictionary<string, BaseConVar>(StringComparer.OrdinalIgnoreCase);
        public static readonly StringConVar volumeMaster = new StringConVar("volume_master", "100");
        public static readonly StringConVar volumeSfx = new StringConVar("volume_sfx", "100");
        public static readonly StringConVar audioFocusedOnly = new StringConVar("audio_focused_only", "1");

        internal static void Register(BaseConVar convar) => convars[convar.name] = convar;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        public BaseConVar FindConVar(string name) => name != null && convars.TryGetValue(name, out var c) ? c : null;
    }

    public static partial class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            try { return Addressables.LoadAssetAsync<T>(path).WaitForCompletion(); }
            catch (Exception) { return null; }
        }
    }
}

namespace RoR2.UI
{
    public partial class CrosshairController : MonoBehaviour
    {
        [Serializable]
        public struct SpritePosition
        {
            public Transform target;
            public Vector3 zeroPosition;
            public Vector3 onePosition;
        }

        public SpritePosition[] spriteSpreadPositions = Array.Empty<SpritePosition>();
        public float maxSpreadAngle;
    }
}

namespace RoR2.HudOverlay
{
    public static partial class HudOverlayManager { }
}

namespace RoR2.Items
{
    public abstract partial class BaseItemBodyBehavior : MonoBehaviour { }
}

namespace RoR2.Networking
{
    // The game's networking namespace; the plug-in only imports it.
    public static partial class NetworkManagerSystem { }
}
