using System.Collections.Generic;
using UnityEngine;

namespace DotaHero.DrowRanger {
public struct DrowSweepHit {
    public Collider collider;
    public Vector3 point;
    public float distance;
}

public static class DrowSweepGeometry {
    /// <summary>
    /// Returns each collider once, nearest first. Colliders already touching the origin count as
    /// distance 0.
    /// </summary>
    public static DrowSweepHit[] Query(Vector3 origin, Vector3 direction, float distance, int mask) {
        var hits = new List<DrowSweepHit>();
        var seen = new HashSet<Collider>();
        const float radius = .09f;
        // SphereCastAll misses colliders that overlap the start sphere, so those are gathered
        // first.
        foreach (var collider in Physics.OverlapSphere(origin, radius, mask, QueryTriggerInteraction.Collide))
            if (seen.Add(collider)) hits.Add(new DrowSweepHit { collider = collider, point = collider.ClosestPoint(origin), distance = 0f });
        foreach (var hit in Physics.SphereCastAll(origin, radius, direction, distance, mask, QueryTriggerInteraction.Collide))
            if (seen.Add(hit.collider)) hits.Add(new DrowSweepHit { collider = hit.collider, point = hit.point, distance = hit.distance });
        // List.Sort is unstable, so hits at equal distances may come back in any order.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits.ToArray();
    }
}}
