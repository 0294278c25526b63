/*
 * Sways cape and hair bones on top of the animated pose. Initialize picks the joints from bone
 * names, using one naming scheme if an arcana weapon bone exists and the default cape names
 * otherwise. Each frame, Update undoes the previous offsets before animation runs. LateUpdate's
 * Sample then records the fresh pose as each joint's basis and adds offsets driven by a wave,
 * movement, acceleration and head turns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DotaHero.DrowRanger {
public sealed class DrowSecondaryMotion : MonoBehaviour {
    /// <summary>
    /// These are inputs that LateUpdate passes to Sample every frame.
    /// </summary>
    public Vector3 velocity; public bool grounded = true; public bool dead;
    /// <summary>
    /// `basis` is the pre-offset local rotation that RestorePose returns to; `angle` holds the
    /// smoothed x/y offsets in degrees, and `speed` holds their SmoothDamp velocities.
    /// </summary>
    private sealed class Joint { public Transform bone; public Quaternion basis; public float depth, phase, amplitude; public bool defaultCape, hair; public Vector2 angle, speed; }
    private readonly List<Joint> joints = new List<Joint>();
    private bool applied; private float activity;
    private Transform head; private bool hasPreviousMotion;
    private Vector3 previousMotion, acceleration;
    private Quaternion previousHead;
    private Vector2 headRate;

    private void Awake() { Initialize(); }

    private void Initialize() {
        // A non-empty list marks the scan as done; OnDisable clears the list, so the bones are
        // scanned again after the component is re-enabled.
        if (joints.Count > 0) return;
        var modular = false;
        foreach (var item in GetComponentsInChildren<Transform>(true))
            if (item.name == "drow_arcana_weapon_0") { modular = true; break; }
        foreach (var item in GetComponentsInChildren<Transform>(true)) {
            var name = item.name;
            int depth = 0;
            float phase = 0f, amplitude = 1f;
            if (name == "head") head = item;
            var hair = modular && name.StartsWith("drow_arcana_hair_bangs_");
            // For a nine-character default cape name, depth comes from index 6 and phase from
            // index 8: "cape_R2_3" gives depth 2 and phase 3.3.
            if (!modular && name.StartsWith("cape_R") && name.Length == 9) { depth = name[6] - '0'; phase = (name[8] - '0') * 1.1f; }
            else if (modular && name.StartsWith("drow_arcana_cape_btm_")) {
                // The trailing number is the depth, and the letter before the last underscore sets
                // the phase: a name ending "_b_3" gives depth 3 and phase 1.1.
                var separator = name.LastIndexOf('_');
                if (!int.TryParse(name.Substring(separator + 1), out depth)) continue;
                phase = (name[separator - 1] - 'a') * 1.1f;
            } else if (hair) {
                if (!int.TryParse(name.Substring(name.LastIndexOf('_') + 1), out depth)) continue;
                amplitude = 0.18f;
            } else continue;
            // Only positive depths become joints, so a name such as "cape_R0_1" is skipped.
            if (depth > 0) joints.Add(new Joint { bone = item, depth = depth, phase = phase, amplitude = amplitude, defaultCape = !modular && name.StartsWith("cape_R"), hair = hair });
        }
    }
    /// <summary>
    /// Offsets are undone before animation writes the new pose, so they don't compound from frame
    /// to frame; while time is paused the offsets are left in place.
    /// </summary>
    private void Update() { if (Time.deltaTime > 0f) RestorePose(); }
    private void LateUpdate() { Sample(Time.time, Time.deltaTime, velocity, grounded, dead); }

    public void RestorePose() { if (!applied) return; foreach (var joint in joints) if (joint.bone) joint.bone.localRotation = joint.basis; applied = false; }
    public void Sample(float time, float delta, Vector3 motion, bool onGround, bool isDead = false) {
        // Frames longer than .05 s are treated as .05 s, so a long frame cannot spike the
        // acceleration estimate.
        Initialize(); if (delta <= 0f) return; RestorePose(); delta = Mathf.Min(delta, .05f);
        var localMotion = transform.InverseTransformDirection(motion);
        var relativeHead = head ? Quaternion.Inverse(transform.rotation) * head.rotation : Quaternion.identity;
        if (hasPreviousMotion) {
            // Acceleration is the change in local velocity per second, clamped to 45 and blended
            // by 1-exp(-12·delta), which keeps the blend rate independent of frame rate.
            acceleration = Vector3.Lerp(acceleration, Vector3.ClampMagnitude((localMotion - previousMotion) / delta, 45f), 1f - Mathf.Exp(-12f * delta));
            var headDelta = relativeHead * Quaternion.Inverse(previousHead);
            // q and -q describe the same rotation, so forcing w to be non-negative makes
            // ToAngleAxis take the short way round.
            if (headDelta.w < 0f) headDelta = new Quaternion(-headDelta.x, -headDelta.y, -headDelta.z, -headDelta.w);
            headDelta.ToAngleAxis(out var angle, out var axis);
            if (angle > 180f) angle -= 360f;
            // Gives the head's turn rate in degrees per second on its local x and y axes, clamped
            // to 90 and smoothed.
            var rate = angle < .0001f ? Vector2.zero : new Vector2(axis.x, axis.y) * angle / delta;
            headRate = Vector2.Lerp(headRate, Vector2.ClampMagnitude(rate, 90f), 1f - Mathf.Exp(-10f * delta));
        }
        previousMotion = localMotion; previousHead = relativeHead; hasPreviousMotion = true;
        float horizontal = new Vector2(motion.x, motion.z).magnitude;
        // The activity target is .18 at rest, plus speed/9, plus .55 in the air, capped at 1:
        // ground speed 4.5 gives .68.
        float target = isDead ? 0f : Mathf.Clamp01(.18f + horizontal / 9f + (onGround ? 0f : .55f));
        activity = Mathf.Lerp(activity, target, 1f - Mathf.Exp(-5f * delta));
        // The trail grows with horizontal speed and with falling, within -3..7: speed 4 while
        // falling at 5 gives 2+2=4.
        float trail = isDead ? 0f : Mathf.Clamp(horizontal * .5f - motion.y * .4f, -3f, 7f);
        foreach (var joint in joints) {
            // The rotation just written by animation becomes the basis for the next RestorePose.
            var t = joint.bone; joint.basis = t.localRotation;
            // Deeper joints lag .82 rad per depth level and swing harder: at depth 3 the strength
            // is 10.6 times activity times amplitude.
            float seconds = time * 3.7f - joint.depth * .82f + joint.phase; float strength = (4f + joint.depth * 2.2f) * activity * joint.amplitude;
            var jointTarget = new Vector2(trail * (.4f + joint.depth * .08f) + Mathf.Sin(seconds) * strength, Mathf.Sin(seconds * .79f + joint.phase) * strength * .65f);
            float smoothTime = .11f + joint.depth * .018f;
            if (joint.hair) {
                float weight = 1f / (1f + joint.depth * .45f);
                // Hair skips the wave and follows local velocity, vertical acceleration and head
                // turns, scaled down with depth (depth 2 gives a weight of 1/1.9).
                jointTarget = new Vector2(localMotion.z * .24f - localMotion.y * .16f - acceleration.y * .075f - headRate.x * .035f,
                    -localMotion.x * .20f - acceleration.x * .06f - headRate.y * .035f) * weight;
                jointTarget = Vector2.ClampMagnitude(jointTarget, 3.2f * weight);
                smoothTime = .13f + joint.depth * .025f;
                if (isDead) jointTarget = Vector2.zero;
            }
            if (joint.defaultCape) {
                // The default cape uses its own faster wave around a rest angle of -15 for depths
                // up to 2 and 5 for deeper joints.
                float baseAngle = joint.depth <= 2 ? -15f : 5f;
                float capeSeconds = time * 4.8f - joint.depth * 1.35f + joint.phase * .45f;
                float capeStrength = (7f + joint.depth * 3.5f) * activity;
                jointTarget.x = baseAngle + trail * .65f + Mathf.Sin(capeSeconds) * capeStrength;
                jointTarget.y = Mathf.Sin(capeSeconds * .83f + joint.phase * .35f) * capeStrength * .24f;
                smoothTime = .10f + joint.depth * .025f;
                if (isDead) jointTarget = Vector2.zero;
            }
            joint.angle.x = Mathf.SmoothDamp(joint.angle.x, jointTarget.x, ref joint.speed.x, smoothTime, 100f, delta);
            joint.angle.y = Mathf.SmoothDamp(joint.angle.y, jointTarget.y, ref joint.speed.y, smoothTime, 100f, delta);
            // Offsets turn about the character's world right, up and forward axes and are
            // pre-multiplied onto the bone's world rotation.
            t.rotation = Quaternion.AngleAxis(joint.angle.x, transform.right) * Quaternion.AngleAxis(joint.angle.y, transform.up) * Quaternion.AngleAxis(joint.angle.y * .3f, transform.forward) * t.rotation;
        }
        applied = true;
    }
    private void OnDisable() {
        // The pose is restored before the joints are cleared, so the bones are left at their
        // animated rotation.
        RestorePose(); joints.Clear(); activity = 0f;
        hasPreviousMotion = false; acceleration = Vector3.zero; headRate = Vector2.zero;
    }
}}
