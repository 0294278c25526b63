// Stand-in for the game's effect system: EffectManager.SpawnEffect instantiates the effect prefab at the
// data's origin, rotation and scale; DestroyOnTimer ends an object after its duration. EffectDef,
// EffectComponent and VFXAttributes only hold their values.
using UnityEngine;

namespace RoR2
{
    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color color = Color.white;

        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public partial class EffectDef
    {
        public GameObject prefab;
        public string prefabName;
        public EffectComponent prefabEffectComponent;
        public VFXAttributes prefabVfxAttributes;

        public EffectDef() { }

        public EffectDef(GameObject effectPrefab)
        {
            prefab = effectPrefab;
            prefabName = effectPrefab ? effectPrefab.name : null;
            prefabEffectComponent = effectPrefab ? effectPrefab.GetComponent<EffectComponent>() : null;
            prefabVfxAttributes = effectPrefab ? effectPrefab.GetComponent<VFXAttributes>() : null;
        }
    }

    public partial class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public EffectData effectData;
    }

    public partial class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }

        public VFXPriority vfxPriority;
        public bool DoNotPool;
    }

    public partial class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        public float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    public static partial class EffectManager
    {
        /// <summary>
        /// The transmit argument is ignored and the effect is only instantiated locally; in the
        /// game, transmit makes the server send the effect to clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var go = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var component = go.GetComponent<EffectComponent>();
            if (component)
            {
                component.effectData = effectData.Clone();
                if (component.applyScale) go.transform.localScale = Vector3.one * effectData.scale;
            }
        }
    }
}
