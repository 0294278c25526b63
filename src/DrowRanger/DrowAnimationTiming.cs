/*
 * Plays the layer-0 "Attack" state, either by a short cross-fade or by jumping straight to the
 * release phase.
 */
using UnityEngine;

namespace DotaHero.DrowRanger {
public static class DrowAnimationTiming {
    public const float ReleasePhase = .30f;

    public static void BeginAttack(Animator animator, float duration) {
        if (!animator || !animator.runtimeAnimatorController) return;
        // The fade is 12% of the duration capped at .035 s, so a .2 s attack fades over .024 s.
        animator.CrossFadeInFixedTime("Attack", Mathf.Min(.035f, duration * .12f), 0, 0f);
    }

    public static void SampleRelease(Animator animator) {
        if (!animator || !animator.runtimeAnimatorController) return;
        animator.Play("Attack", 0, ReleasePhase);
        // A zero-time update applies the jump right away.
        animator.Update(0f);
    }
}}
