/*
 * Eases a 0–1 air weight toward 1 while airborne or just after a slow landing, and toward 0
 * otherwise, at 12 per second.
 */
using UnityEngine;

namespace DotaHero.DrowRanger {
public sealed class DrowAirBlend {
    public float Weight { get; private set; }
    private bool wasAirborne;
    private float landingTime;
    public float Update(bool grounded, bool dead, float movement, float deltaTime) {
        var airborne = !dead && !grounded;
        // Landing with movement under .12 holds the weight at 1 for .14 s, which is about 8 frames
        // at 60 fps.
        if (wasAirborne && !airborne && !dead && movement < .12f) landingTime = .14f;
        else landingTime = Mathf.Max(0f, landingTime - deltaTime);
        if (dead || airborne || movement >= .12f) landingTime = 0f;
        wasAirborne = airborne;
        Weight = Mathf.MoveTowards(
            Weight,
            airborne || landingTime > 0f ? 1f : 0f,
            deltaTime * 12f);
        return Weight;
    }
}}
