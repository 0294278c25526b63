/*
 * Builds two tapered line-renderer strands under a root object and animates them as an interleaved
 * double helix trailing behind it. Attach creates the strands and then this component, whose Awake
 * collects them; OnEnable restarts the clock, LateUpdate advances it, and both call Sample to
 * rewrite every local point.
 */
using UnityEngine;

namespace DotaHero.DrowRanger
{
    /// <summary>
    /// Builds two spinning helical frost strands around an arrowhead. The strands
    /// are line renderers that are re-sampled every frame so they orbit each other.
    /// </summary>
    public sealed class DrowSourceArrowHead : MonoBehaviour
    {
        float age;

        LineRenderer[] strands;

        public static void Attach(GameObject root, Material source)
        {
            GameObject visual = new GameObject("SourceFrostHeadWisps");
            visual.transform.SetParent(root.transform, false);
            for (int i = 0; i < 2; i++)
            {
                GameObject wisp = new GameObject("FrostWisp" + i);
                wisp.transform.SetParent(visual.transform, false);
                LineRenderer line = wisp.AddComponent<LineRenderer>();
                line.useWorldSpace = false; line.positionCount = 25;
                line.widthMultiplier = .045f;
                line.widthCurve = new AnimationCurve(new Keyframe(0f,0f), new Keyframe(.35f,1f), new Keyframe(1f,0f));
                // Each strand gets its own material copy, so the tint and brightness settings
                // leave the source unchanged.
                line.sharedMaterial = new Material(source);
                line.sharedMaterial.SetColor("_TintColor", new Color(.48f, .82f, 1f, .7f));
                line.sharedMaterial.SetFloat("_Brightness", 1.7f);
                line.sharedMaterial.SetFloat("_Glow", 0f);
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Added last because Awake runs during AddComponent on an active object and must
            // already find both strands.
            visual.AddComponent<DrowSourceArrowHead>();
        }

        void Awake() => strands = GetComponentsInChildren<LineRenderer>();
        void OnEnable() { age = 0f; Sample(0f); }
        void LateUpdate()
        {
            age += Time.deltaTime;
            Sample(age);
        }

        public void Sample(float seconds)
        {
            // Covers Sample being called before Awake has filled the array.
            if (strands == null) strands = GetComponentsInChildren<LineRenderer>();
            for (int i = 0; i < strands.Length; i++)
            {
                for (int p = 0; p < 25; p++)
                {
                    float along = p / 24f;
                    // The angle makes one full turn along the strand and spins at 4 radians per
                    // second; the pi offset puts the second strand opposite the first.
                    float a = along * Mathf.PI * 2f + seconds*4f + i*Mathf.PI;
                    // The radius is zero at both ends and .15 mid-strand; for example, p 12 gives
                    // along .5, radius .15 and z -.95.
                    float radius = Mathf.Sin(along * Mathf.PI) * .15f;
                    strands[i].SetPosition(p,new Vector3(Mathf.Cos(a)*radius, Mathf.Sin(a)*radius,-.1f-along*1.7f));
                }
            }
        }
    }
}
