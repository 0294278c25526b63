/*
 * Animates a one-shot frost effect from its age. A WindFront child moves forward along the gust
 * path, with its ground decal snapped to the surface below it. An IceShockwave child scales up,
 * and non-particle renderers fade through a shared property block. Glint particles are emitted on
 * crystal particles and follow them. Re-enabling the effect sets its age back to zero, so it plays
 * again from the start.
 */
using UnityEngine;

namespace DotaHero.DrowRanger {
public sealed class DrowVfxMotion : MonoBehaviour {
    private Transform wind, shock, ground;
    private Renderer[] renderers;
    private MaterialPropertyBlock properties;
    private float age;
    public LayerMask groundMask;
    private ParticleSystem crystals, glints;
    private ParticleSystem.Particle[] crystalBuffer, glintBuffer;
    private int glintTick;

    private void Awake() { Initialize(); }
    private void OnEnable() { age = 0f; glintTick = 0; }
    private void Initialize() {
        // The property block doubles as the initialized flag, so Sample also works if it is called
        // before Awake.
        if (properties != null) return;
        properties = new MaterialPropertyBlock();
        wind = transform.Find("WindFront"); ground = wind ? wind.Find("GroundEmission") : null;
        shock = transform.Find("IceShockwave");
        renderers = GetComponentsInChildren<Renderer>(true);
        var glintTransform = transform.Find("CrystalGlints");
        var crystalTransform = transform.Find("IceCrystals");
        if (crystalTransform) crystals = crystalTransform.GetComponent<ParticleSystem>();
        // Glint buffers are created only when both particle systems exist, and each reads back at
        // most 32 particles.
        if (glintTransform && crystalTransform) {
            glints = glintTransform.GetComponent<ParticleSystem>();
            crystalBuffer = new ParticleSystem.Particle[32];
            glintBuffer = new ParticleSystem.Particle[32];
        }
    }
    private void LateUpdate() { age += Time.deltaTime; Sample(age); }
    public void Sample(float time) {
        Initialize();
        // Crystal collisions pick up the current groundMask on every sample.
        if (crystals) { var collision = crystals.collision; collision.collidesWith = groundMask; }
        SampleCrystalGlints(time);
        if (wind) {
            wind.localPosition = Vector3.forward * DrowGustGeometry.Travel(time, DrowGustGeometry.DefaultRange);
            // The ground emission is placed on whatever lies within 6 units below a point 2 above
            // the wind front, lifted .035 along the surface normal.
            if (ground && Physics.Raycast(new Ray(wind.position + Vector3.up * 2f, Vector3.down),
                    out var hit, 6f, groundMask, QueryTriggerInteraction.Ignore))
                ground.position = hit.point + hit.normal * .035f;
        }
        if (shock) {
            // The shockwave scale grows linearly from .35 to 8 over .5 s and then holds.
            float range = Mathf.Lerp(.35f, 8f, Mathf.Clamp01(time / .5f));
            shock.localScale = Vector3.one * range;
        }
        // With a wind front, everything fades by smoothstep between .5 and .85 s; without one, the
        // fade is linear between .65 and 1.55 s.
        float opacity = wind ? 1f - Mathf.SmoothStep(0f, 1f, (time - .5f) / .35f) : 1f - Mathf.Clamp01((time - .65f) / .9f);
        foreach (var renderer in renderers) {
            if (renderer is ParticleSystemRenderer) continue;
            renderer.GetPropertyBlock(properties);
            // The shockwave's own renderer fades on its own clock and reaches zero at .65 s.
            var alpha = renderer.transform == shock ? Mathf.Clamp01(1f - time / .65f) : opacity;
            if (wind && renderer.name == "WindCrescent") alpha *= Mathf.SmoothStep(0f, 1f, time / .12f);
            // The cone fades in over .09 s, then fades out between .18 and .6 s.
            if (wind && renderer.name == "WindCone") alpha = Mathf.Clamp01(time / .09f) * (1f - Mathf.Clamp01((time - .18f) / .42f));
            properties.SetFloat("_Opacity", alpha);
            properties.SetFloat("_Scroll", 0f);
            // Only the cone scrolls, in step with time, so sampling the same time always gives the
            // same frame.
            properties.SetFloat("_ScrollY", renderer.name == "WindCone" ? time * 2.105f : 0f);
            renderer.SetPropertyBlock(properties);
        }
    }

    private void SampleCrystalGlints(float time) {
        if (!glints || !crystals) return;
        int count = crystals.GetParticles(crystalBuffer);
        // One glint is due every .1 s up to 1.5 s, for 15 in total; the .0001 keeps time .3 from
        // flooring to 2.
        int due = Mathf.FloorToInt(Mathf.Min(time, 1.5f) * 10f + .0001f);
        while (glintTick < due) {
            int index = glintTick++;
            // Ticks still advance when there are no crystals, so glints missed then are never
            // emitted later.
            if (count == 0) continue;
            // Stepping by 7 spreads glints across the crystals: with 5 crystals, ticks 0, 1 and 2
            // pick crystals 0, 2 and 4.
            var source = crystalBuffer[(index * 7) % count];
            glints.Emit(new ParticleSystem.EmitParams {
                position = source.position,
                velocity = Vector3.zero,
                randomSeed = source.randomSeed,
                startLifetime = .4f
            }, 1);
        }
        int glintCount = glints.GetParticles(glintBuffer);
        // Each glint snaps to the crystal that shares its seed; a glint whose crystal is gone
        // keeps its last position.
        for (int i = 0; i < glintCount; i++)
            for (int j = 0; j < count; j++)
                if (glintBuffer[i].randomSeed == crystalBuffer[j].randomSeed) {
                    glintBuffer[i].position = crystalBuffer[j].position;
                    break;
                }
        glints.SetParticles(glintBuffer, glintCount);
    }
}}
