/*
 * Bends a body-origin aim ray toward whatever the camera sight ray hits first, and rotates a
 * forward vector sideways by an angle to fan shots out.
 */
using System;
using UnityEngine;

namespace DotaHero.DrowRanger {
public static class DrowAimGeometry {
    public static Ray Resolve(Ray bodyAim, Ray sight, Transform owner, int targetMask, float range, Predicate<Collider> ignore = null) {
        var distance = range;
        var target = Vector3.zero;
        var found = false;
        foreach (var hit in Physics.RaycastAll(sight, range, targetMask, QueryTriggerInteraction.Collide)) {
            if (owner && hit.collider.transform.IsChildOf(owner)) continue;
            if (ignore != null && ignore(hit.collider)) continue;
            // A hit is kept only if it is nearer than the best so far and lies at least .01 ahead
            // of the body origin along the body direction, so the resolved ray never turns
            // backwards.
            if (hit.distance >= distance || Vector3.Dot(hit.point - bodyAim.origin, bodyAim.direction) <= .01f) continue;
            distance = hit.distance; target = hit.point; found = true;
        }
        return found ? new Ray(bodyAim.origin, (target - bodyAim.origin).normalized) : bodyAim;
    }

    public static Vector3 FanDirection(Vector3 forward, float angle) {
        var up = Vector3.up;
        var side = Vector3.Cross(up, forward);
        // A vertical forward makes the cross product vanish, so world right is used as the side
        // vector instead.
        if (side.sqrMagnitude < .0001f) side = Vector3.right;
        var axis = Vector3.Cross(forward, side).normalized;
        return Quaternion.AngleAxis(angle, axis) * forward;
    }
}}
