/*
 * Draws three trail strands spiralling around a moving object. Attach adds the trail children,
 * each using a tinted copy of the object's line material. Each LateUpdate fills the path moved
 * since the last frame with points on a helix of radius .14 that turns once per 8 units, with the
 * strands 120 degrees apart. ResetPath restarts the trails, and StopSampling freezes them. The
 * high execution order makes this run after scripts with the default order.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace DotaHero.DrowRanger {
[DefaultExecutionOrder(1000)]
public sealed class DrowWinterHelix : MonoBehaviour {
    public const float Radius = 0.14f;
    public const float Pitch = 8f;
    public const float SampleSpacing = 0.3f;
    public const float TeleportDistance = 80f;
    public const int MaxSamplesPerStep = 128;
    /// <summary>
    /// This is the number of points added by the last Sample, including any anchor point; it is
    /// zero when nothing was added.
    /// </summary>
    public int LastStepSamples { get; private set; }

    [SerializeField] private TrailRenderer[] strands;
    private Vector3 previousPosition;
    private Quaternion previousRotation;
    /// <summary>
    /// Holds the distance along the path modulo Pitch, which is where the next step's helix angle
    /// starts.
    /// </summary>
    private float phaseDistance;
    private bool initialized;
    /// <summary>
    /// `stopped` blocks sampling until ResetPath; `initialized` false makes the next Sample reset
    /// the path at the pose it receives.
    /// </summary>
    private bool stopped;

    public static void Attach(GameObject ghost) {
        // Calling Attach again on the same object adds nothing.
        if (ghost.GetComponent<DrowWinterHelix>()) return;
        var arrow = ghost.GetComponent<LineRenderer>();
        // The strand materials are copied from the line material, so Attach throws if the object
        // has none.
        if (!arrow || !arrow.sharedMaterial) throw new System.InvalidOperationException("Winter helix requires the bundled arrow core material.");
        var helix = ghost.AddComponent<DrowWinterHelix>();
        helix.strands = new TrailRenderer[3];
        var colors = new[] { new Color(.38f,.57f,.70f), new Color(.50f,.46f,.60f), new Color(.64f,.61f,.50f) };
        for (var i = 0; i < helix.strands.Length; i++) {
            var node = new GameObject("WinterHelix" + i);
            node.transform.SetParent(ghost.transform, false);
            var trail = node.AddComponent<TrailRenderer>();
            // Each strand gets its own material so it can carry its own tint, and its destination
            // blend is set to One.
            var material = new Material(arrow.sharedMaterial) { name = "WinterHelixMaterial" + i };
            material.SetColor("_TintColor", colors[i]);
            material.SetFloat("_Brightness", .9f);
            material.SetFloat("_Glow", 0f);
            material.SetFloat("_DstBlend", (float)BlendMode.One);
            trail.sharedMaterial = material;
            trail.time = .12f;
            trail.widthMultiplier = .07f;
            trail.widthCurve = new AnimationCurve(new Keyframe(0f,1f), new Keyframe(.65f,.85f), new Keyframe(1f,0f));
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(.7f, 0f), new GradientAlphaKey(.5f, .6f), new GradientAlphaKey(0f, 1f) }
            );
            trail.colorGradient = gradient;
            // A huge minimum vertex distance stops the trail from adding points on its own, so
            // every point comes from AddPosition.
            trail.minVertexDistance = 10000f;
            trail.numCornerVertices = 2;
            trail.numCapVertices = 2;
            trail.alignment = LineAlignment.View;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.emitting = true;
            trail.Clear();
            helix.strands[i] = trail;
        }
    }

    /// <summary>
    /// ResetPath sets `initialized`, and clearing it afterward makes the first Sample reset again
    /// at its pose and seed one point.
    /// </summary>
    private void OnEnable() { ResetPath(transform.position); initialized = false; }
    private void OnDisable() { StopSampling(); }
    private void LateUpdate() { Sample(transform.position, transform.rotation); }
    public void ResetPath(Vector3 position) { ResetPath(position, transform.rotation); }
    private void ResetPath(Vector3 position, Quaternion rotation) {
        previousPosition = position; previousRotation = rotation; phaseDistance = 0f; stopped = false; initialized = true; LastStepSamples = 0;
        if (strands != null) for (var i = 0; i < strands.Length; i++) {
            // Emission is off while each strand is moved to its start, and ClearStrands then wipes
            // the points and turns emission back on unless sampling is stopped.
            var strand = strands[i]; if (!strand) continue; strand.emitting = false;
            var phase = i * Mathf.PI * 2f / 3f;
            // The strands start 120 degrees apart on the circle, offset -2.24 along local z.
            strand.transform.position = position + rotation * new Vector3(Mathf.Cos(phase) * Radius, Mathf.Sin(phase) * Radius, -2.24f);
        }
        ClearStrands();
    }
    public void StopSampling() {
        stopped = true; LastStepSamples = 0;
        if (strands == null) return;
        for (var i = 0; i < strands.Length; i++) {
            var strand = strands[i];
            if (strand && strand.transform.parent == transform && strand.positionCount > 0)
                strand.transform.position = strand.GetPosition(strand.positionCount - 1);
            if (strand) strand.emitting = false;
        }
    }

    public void Sample(Vector3 position, Quaternion rotation) {
        LastStepSamples = 0;
        if (stopped || strands == null) return;
        // A destroyed or reparented strand stops all sampling until the next ResetPath.
        for (var i = 0; i < strands.Length; i++) if (!strands[i] || strands[i].transform.parent != transform) { StopSampling(); return; }
        if (!initialized) { ResetPath(position, rotation); AddSample(position, rotation, 0f); LastStepSamples = 1; return; }
        var distance = Vector3.Distance(previousPosition, position);
        // A move of more than 80 units counts as a teleport, so the trail restarts instead of
        // drawing a line across the gap.
        if (distance > TeleportDistance) { ResetPath(position, rotation); AddSample(position, rotation, 0f); LastStepSamples = 1; return; }
        // With no movement, only the rotation is tracked; no points are added and the phase stays
        // the same.
        if (distance < .0001f) { previousRotation = rotation; return; }
        // After a clear, the previous pose is added first as an anchor, and one less point is
        // allowed so the step stays within 128.
        var first = strands[0].positionCount == 0 ? 1 : 0;
        if (first == 1) AddSample(previousPosition, previousRotation, phaseDistance);
        // Points are at most .3 units apart: moving 1 unit gives ceil(3.33) = 4 points at
        // fractions .25, .5, .75 and 1.
        var count = Mathf.Min(MaxSamplesPerStep - first, Mathf.CeilToInt(distance / SampleSpacing));
        for (var i = 1; i <= count; i++) {
            var fraction = i / (float)count;
            // The phase follows distance travelled, so the twist depends on path length rather
            // than on time or frame rate.
            AddSample(Vector3.Lerp(previousPosition, position, fraction), Quaternion.Slerp(previousRotation, rotation, fraction), phaseDistance + distance * fraction);
        }
        LastStepSamples = count + first;
        // Wrapping at Pitch loses no angle, because one full turn equals 8 units.
        phaseDistance = Mathf.Repeat(phaseDistance + distance, Pitch);
        previousPosition = position;
        previousRotation = rotation;
    }

    private void AddSample(Vector3 position, Quaternion rotation, float distance) {
        for (var i = 0; i < strands.Length; i++) {
            // The angle advances 2π per Pitch of distance, plus 2π/3 per strand; at distance 2,
            // strand 0 is a quarter turn round.
            var phase = distance * Mathf.PI * 2f / Pitch + i * Mathf.PI * 2f / 3f;
            var local = new Vector3(Mathf.Cos(phase) * Radius, Mathf.Sin(phase) * Radius, -2.24f);
            var target = position + rotation * local;
            // Moving the strand itself keeps its trail head on the newest point.
            strands[i].transform.position = target;
            strands[i].AddPosition(target);
        }
    }
    private void ClearStrands() {
        if (strands == null) return;
        // Emission resumes only if sampling has not been stopped.
        for (var i = 0; i < strands.Length; i++) if (strands[i]) { strands[i].Clear(); strands[i].emitting = !stopped; }
    }
}}
