/*
 * Describes the gust on the ground plane: its flat direction, how far it has travelled at a given
 * age over .7 s, and the box half-extents covering the segment between two travel distances.
 */
using UnityEngine;

namespace DotaHero.DrowRanger {
public static class DrowGustGeometry {
    public const float Duration = .7f;
    public const float DefaultRange = 13f;

    public static Vector3 Direction(Vector3 aim) {
        var flat = Vector3.ProjectOnPlane(aim, Vector3.up);
        // A near-vertical aim has almost no flat part, so world forward is used instead.
        return flat.sqrMagnitude > .001f ? flat.normalized : Vector3.forward;
    }

    public static float Travel(float age, float range) { return Mathf.Clamp01(age / Duration) * range; }
    public static Vector3 HalfExtents(float range, float previous, float next) {
        return new Vector3(range * .25f, range * .15f, (next - previous) * .5f + .35f);
    }
}}
