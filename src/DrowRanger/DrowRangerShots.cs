/*
 * Plays skin-dependent sounds and restyles projectile visuals for this character. DrowVoice tracks
 * one body: Attack schedules a reload sound that Update later plays, and Update also plays a death
 * sound once when the body dies. DrowDisplayAnimator resets an animator to a still, grounded
 * display pose. The three static Apply helpers edit a projectile ghost in place by rescaling its
 * children, retinting materials, reshaping line and trail renderers and retuning the "FlightWake"
 * particle system. DrowArcanaWinterVisual also clones that wake into two colored accent emitters.
 */
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DotaHero.DrowRanger;

public sealed class DrowVoice : MonoBehaviour
{
    private CharacterBody body;
    /// <summary>
    /// Time.time at which the reload sound is due; -1 means nothing is pending, and Update checks
    /// this with the &gt;= 0 test.
    /// </summary>
    private float reloadAt = -1f;
    /// <summary>
    /// Starts true, so a body that is already dead on its first checked frame still gets the death
    /// sound once.
    /// </summary>
    private bool wasAlive = true;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
    }

    /// <summary>
    /// Acts only for skin index 1. A new call replaces any pending reload time, so rapid attacks
    /// yield a single reload sound. At attackSpeed 2 the delay is 0.08s; at attackSpeed 0.5 the
    /// speed is clamped to 1, giving 0.16s.
    /// </summary>
    public void Attack()
    {
        if (!body || body.skinIndex != 1u)
        {
            return;
        }

        DrowAudio.Play("attack_arc_layer", body.corePosition, 0.45f, transform);
        reloadAt = Time.time + 0.16f / Mathf.Max(1f, body.attackSpeed);
    }

    private void Update()
    {
        if (!body || body.skinIndex != 1u)
        {
            return;
        }

        // A missing health component counts as dead.
        bool alive = body.healthComponent && body.healthComponent.alive;
        if (wasAlive && !alive)
        {
            DrowAudio.Play("arcana_hud_death", body.corePosition, 0.4f, null);
            // Clearing the timer here keeps a reload sound from playing after death.
            reloadAt = -1f;
        }
        wasAlive = alive;
        if (!alive)
        {
            return;
        }

        if (reloadAt >= 0f && Time.time >= reloadAt)
        {
            reloadAt = -1f;
            DrowAudio.Play("arc_reload", body.corePosition, 0.23f, transform);
        }
    }
}

public sealed class DrowDisplayAnimator : MonoBehaviour
{
    /// <summary>
    /// Returns early without an animator or controller. Otherwise it zeroes the weight of every
    /// layer above the base layer and starts the base layer at normalized time 0, in the intro
    /// state if the controller has one and in the idle state if not.
    /// </summary>
    private void OnEnable()
    {
        var animator = GetComponent<Animator>();
        if (!animator || !animator.runtimeAnimatorController)
        {
            return;
        }

        animator.SetBool("Grounded", true);
        animator.SetFloat("Speed", 0f);
        animator.SetFloat("AttackSpeed", 1f);
        animator.applyRootMotion = false;
        for (int layer = 1; layer < animator.layerCount; layer++)
        {
            animator.SetLayerWeight(layer, 0f);
        }

        int intro = Animator.StringToHash("Base Layer.DisplayIntro");
        int idle = Animator.StringToHash("Base Layer.DisplayIdle");
        // The hashes are full-path names, so HasState looks them up on layer 0 by path.
        animator.Play(animator.HasState(0, intro) ? intro : idle, 0, 0f);
    }
}

public static class DrowWinterArrowVisual
{
    /// <summary>
    /// Applied to X and Y; Z gets 0.8 of it, so 2 × 0.8 = 1.6 along the flight axis.
    /// </summary>
    private const float DiameterScale = 2f;

    public static void Apply(GameObject ghost)
    {
        var scale = new Vector3(DiameterScale, DiameterScale, DiameterScale * 0.8f);
        // Iterating a Transform visits only its direct children, so deeper descendants move with
        // their parent but are not scaled themselves.
        foreach (Transform part in ghost.transform)
        {
            part.localPosition = Vector3.Scale(part.localPosition, scale);
            // Children carrying a TrailRenderer keep their local scale; their trails are widened
            // through widthMultiplier below instead.
            if (!part.GetComponent<TrailRenderer>())
            {
                part.localScale = Vector3.Scale(part.localScale, scale);
            }
        }

        foreach (var line in ghost.GetComponentsInChildren<LineRenderer>())
        {
            // Only local-space points scale with the ghost. World-space lines keep their points
            // and get only the wider line.
            if (!line.useWorldSpace)
            {
                for (int index = 0; index < line.positionCount; index++)
                {
                    line.SetPosition(index, Vector3.Scale(line.GetPosition(index), scale));
                }
            }
            line.widthMultiplier *= 1.8f;
        }

        // Each call multiplies width by 1.8 and time by 1.2 again, so repeated calls compound.
        foreach (var trail in ghost.GetComponentsInChildren<TrailRenderer>())
        {
            trail.widthMultiplier = trail.widthMultiplier * 1.8f;
            trail.time = trail.time * 1.2f;
        }
    }
}

public static class DrowArrowReferenceVisual
{
    public static void Apply(GameObject ghost, bool arcana)
    {
        // Arcana uses a red palette and the other case a blue one. effectColor is the lighter
        // accent used for the streak line, the comet trail and the tip glow.
        var color = arcana ? new Color(1f, .045f, .085f) : new Color(.3f, .65f, 1f);
        var effectColor = arcana ? new Color(1f, .43f, .52f) : new Color(.8f, .94f, 1f);
        foreach (var renderer in ghost.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; index++)
            {
                if (materials[index])
                {
                    // Every material on each renderer, inactive renderers included, is replaced by
                    // a copy. The tint calls below then change these copies rather than the
                    // materials first assigned.
                    materials[index] = new Material(materials[index]) { name = materials[index].name + "Reference" };
                }
            }
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Mesh renderers under the "ArrowBody" child count as the arrow body. They get a
            // brighter near-white or pink tint and skip the line, trail and glow steps.
            bool body = renderer is MeshRenderer && renderer.transform.IsChildOf(ghost.transform.Find("ArrowBody"));
            foreach (var material in materials)
            {
                if (!material)
                {
                    continue;
                }

                Tint(material, body ? (arcana ? new Color(1f, .36f, .42f) : Color.white) : color, body ? 2.6f : 1.35f);
            }

            if (body)
            {
                continue;
            }

            if (renderer is LineRenderer line)
            {
                Tint(line.sharedMaterial, effectColor, 2f);
                // Rebuilds the line as a two-point local-space streak running from 1.45 to 7 units
                // behind the ghost on its Z axis, tapering from 0.13 to 0.015 wide.
                line.useWorldSpace = false;
                line.positionCount = 2;
                line.SetPosition(0, new Vector3(0f, 0f, -1.45f));
                line.SetPosition(1, new Vector3(0f, 0f, -7f));
                line.startWidth = 0.13f;
                line.endWidth = 0.015f;
                line.colorGradient = Fade(0.95f);
            }

            if (renderer is TrailRenderer trail)
            {
                // The trail is chosen by name. "ArrowTrail" is a short, thin comet.
                // "SourceMistTrail" is wide and faint: time 0.14, width 1.05, alpha 0.36. Any
                // other trail gets 0.12, 0.8 and 0.7.
                bool comet = trail.name == "ArrowTrail";
                bool mist = trail.name == "SourceMistTrail";
                Tint(trail.sharedMaterial, comet ? effectColor : color, comet ? 2f : 1.5f);
                // In Unity's BlendMode numbering, 1 is One, which makes the blend additive.
                SetFloat(trail.sharedMaterial, "_DstBlend", 1f);
                trail.time = comet ? 0.085f : mist ? 0.14f : 0.12f;
                trail.widthMultiplier = comet ? 0.13f : mist ? 1.05f : 0.8f;
                trail.widthCurve = comet
                    ? AnimationCurve.Linear(0f, 1f, 1f, 0f)
                    : new AnimationCurve(new Keyframe(0f, 0.22f), new Keyframe(0.12f, 1f), new Keyframe(1f, 0f));
                trail.colorGradient = Fade(comet ? .95f : mist ? .36f : .7f);
                trail.minVertexDistance = 0.1f;
            }

            // These run after the generic tint. The halo gets lower opacity and is stretched 2.1
            // along Z, and the tip glow's tint is replaced with effectColor.
            if (renderer.name.StartsWith("PiercingHaloGlow"))
            {
                foreach (var material in materials)
                {
                    SetFloat(material, "_Opacity", 0.3f);
                }
                renderer.transform.localScale = new Vector3(.95f, 1f, 2.1f);
            }
            else if (renderer.name == "PiercingTipGlow")
            {
                foreach (var material in materials)
                {
                    Tint(material, effectColor, 1.5f);
                    SetFloat(material, "_Opacity", 0.45f);
                }
            }
        }

        var wake = ghost.transform.Find("FlightWake");
        if (!wake)
        {
            return;
        }

        var particles = wake.GetComponent<ParticleSystem>();
        if (!particles)
        {
            return;
        }

        // The wake is stopped and cleared before editing, so no particles from the old settings
        // remain. Play restarts it at the end.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, arcana ? 0.18f : 0.12f);
        main.startSize = new ParticleSystem.MinMaxCurve(arcana ? 0.13f : 0.045f, arcana ? 0.27f : 0.09f);
        main.startSpeed = 0.2f;
        main.startColor = Color.white;
        var emission = particles.emission;
        // Emission follows distance instead of time, so particles spawn only while the ghost
        // moves: 3.5 per unit for arcana and 1.5 otherwise.
        emission.rateOverTime = 0f;
        emission.rateOverDistance = arcana ? 3.5f : 1.5f;
        var shape = particles.shape;
        shape.radius = arcana ? 0.24f : 0.12f;
        var colorOverLifetime = particles.colorOverLifetime;
        colorOverLifetime.enabled = true;
        colorOverLifetime.color = Fade(arcana ? 1f : .65f);

        var wakeMaterial = particles.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        Tint(wakeMaterial, arcana ? new Color(.012f, .006f, .015f) : effectColor, 1f);
        // Arcana uses a near-black tint with blend 10 (OneMinusSrcAlpha), which gives a dark
        // alpha-blended smoke rather than additive glow. Queue 3100 draws it after the default
        // transparent queue of 3000.
        SetFloat(wakeMaterial, "_DstBlend", arcana ? 10 : 1);
        if (arcana)
        {
            wakeMaterial.renderQueue = 3100;
        }
        particles.Play(true);
    }

    /// <summary>
    /// Sets only the properties the shader has, and always zeroes _Glow, so null or mismatched
    /// materials are skipped quietly.
    /// </summary>
    private static void Tint(Material material, Color color, float brightness)
    {
        if (!material)
        {
            return;
        }

        if (material.HasProperty("_TintColor"))
        {
            material.SetColor("_TintColor", color);
        }

        SetFloat(material, "_Brightness", brightness);
        SetFloat(material, "_Glow", 0f);
    }

    private static void SetFloat(Material material, string property, float value)
    {
        if (material && material.HasProperty(property))
        {
            material.SetFloat(property, value);
        }
    }

    /// <summary>
    /// White gradient whose alpha starts at opacity, drops to 80% of it at 0.2 and reaches 0 at the
    /// end. For example, 0.7 gives 0.7, then 0.56, then 0.
    /// </summary>
    private static Gradient Fade(float opacity)
    {
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(opacity, 0f),
                new GradientAlphaKey(opacity * 0.8f, 0.2f),
                new GradientAlphaKey(0f, 1f),
            });
        return gradient;
    }
}

public static class DrowArcanaWinterVisual
{
    public static void Apply(GameObject ghost)
    {
        // The accent child acts as a marker, so a second call on the same ghost returns early
        // instead of adding more emitters.
        if (ghost.transform.Find("ArcanaWinterIceFlecks"))
        {
            return;
        }

        var wake = ghost.transform.Find("FlightWake");
        if (!wake)
        {
            return;
        }

        var source = wake.GetComponent<ParticleSystem>();
        var sourceRenderer = wake.GetComponent<ParticleSystemRenderer>();
        // Needs a direct "FlightWake" child with a particle system, a renderer and a material;
        // otherwise nothing changes.
        if (!source || !sourceRenderer || !sourceRenderer.sharedMaterial)
        {
            return;
        }

        source.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = source.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 192;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.28f);
        // The accents are cloned after the source has been reconfigured, so they start from its
        // new settings. They sit on opposite sides (±0.16), and their fixed seeds give each a
        // repeatable random pattern that differs from the other's.
        AddAccent(ghost, source, "ArcanaWinterIceFlecks", new Color(.46f, .64f, .72f), -.16f, 2929);
        AddAccent(ghost, source, "ArcanaWinterVioletFlecks", new Color(.61f, .52f, .68f), .16f, 2930);
        source.Play(true);
    }

    private static void AddAccent(GameObject ghost, ParticleSystem source, string name, Color color, float lateralOffset, uint seed)
    {
        // The copy becomes a child of the ghost with local values kept. Because FlightWake is a
        // direct child, adding its local position places the accent 0.3 further back than the
        // wake.
        var accentObject = UnityEngine.Object.Instantiate(source.gameObject, ghost.transform, false);
        accentObject.name = name;
        accentObject.transform.localPosition = source.transform.localPosition + new Vector3(lateralOffset, 0f, -0.3f);
        accentObject.transform.localScale = Vector3.one;

        var accent = accentObject.GetComponent<ParticleSystem>();
        // The system must be stopped before randomSeed can be assigned, and useAutoRandomSeed must
        // be off for that seed to be used.
        accent.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        accent.useAutoRandomSeed = false;
        accent.randomSeed = seed;
        var main = accent.main;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 96;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.34f);
        main.startSpeed = 0.2f;
        main.startColor = Color.white;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

        var emission = accent.emission;
        emission.rateOverTime = 0f;
        emission.rateOverDistance = 1.5f;
        emission.burstCount = 0;
        var shape = accent.shape;
        shape.radius = .32f;

        var lifetime = accent.colorOverLifetime;
        lifetime.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(.85f, 0f), new GradientAlphaKey(.7f, .35f), new GradientAlphaKey(0f, 1f) });
        lifetime.color = gradient;
        var size = accent.sizeOverLifetime;
        size.enabled = true;
        // Particles shrink linearly to 55% of their start size over their lifetime.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, .55f));

        var renderer = accentObject.GetComponent<ParticleSystemRenderer>();
        // The material is copied, so the accent's tint does not change the wake's material. Queue
        // 3099 draws the flecks just before the arcana wake's queue of 3100.
        var material = new Material(renderer.sharedMaterial) { name = name + "Material" };
        material.SetColor("_TintColor", color);
        material.SetFloat("_Brightness", 0.7f);
        material.SetFloat("_Glow", 0.4f);
        material.SetFloat("_Opacity", 0.7f);
        material.SetFloat("_DstBlend", 10f);
        material.renderQueue = 3099;
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        accent.Play(true);
    }
}
