/*
 * Maps frost stacks to shader strength, capped at ten: 4 stacks give .4.
 */
using UnityEngine;

namespace DotaHero.DrowRanger {
public static class DrowFrostAppearance {
    public static float Strength(int stacks) { return Mathf.Clamp(stacks, 0, 10) / 10f; }

    public static void Apply(Material material, int stacks) {
        material.SetFloat("_Strength", Strength(stacks));
    }
}}
