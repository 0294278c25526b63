/*
 * Finds a standing point on a glacier. It casts down from half a unit above the foot to the
 * nearest surface that `forbidden` does not exclude. It then accepts the point only if a body
 * capsule raised `standHeight` above it overlaps no allowed world collider.
 */
using System;
using UnityEngine;

namespace DotaHero.DrowRanger {
public static class DrowGlacierGeometry {
    public const float Height = 7f;
    public static bool TryFind(Vector3 foot, int worldMask, Func<Collider,bool> forbidden, out Vector3 point, float standHeight = Height, float bodyRadius = .5f, float bodyHeight = 2f) {
        point = default;
        var hits = Physics.RaycastAll(foot + Vector3.up * .5f, Vector3.down, 30.5f, worldMask, QueryTriggerInteraction.Ignore);
        // RaycastAll does not return hits in order, so they are sorted by distance to make the
        // loop take the nearest allowed surface.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        var found = false;
        foreach (var hit in hits) if (!forbidden(hit.collider)) { point = hit.point; found = true; break; }
        if (!found) return false;
        var radius = Mathf.Max(.1f, bodyRadius);
        // The capsule's end centres sit one radius plus .1 above the raised point, so the capsule
        // clears the stand height.
        var p1 = point + Vector3.up * (standHeight + radius + .1f);
        var p2 = point + Vector3.up * (standHeight + Mathf.Max(bodyHeight - radius, radius) + .1f);
        foreach (var hit in Physics.OverlapCapsule(p1, p2, radius, worldMask, QueryTriggerInteraction.Ignore))
            if (!forbidden(hit)) return false;
        return true;
    }
}}
