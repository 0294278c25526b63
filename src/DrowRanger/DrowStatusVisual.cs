/*
 * Shows a ground aura while the body holds the Marksmanship buff. LateUpdate compares the buff
 * state with wasActive to spawn the aura on the frame the buff starts and release it on the frame
 * it ends, then pins the aura to the feet and its wisps child to the model's muzzle.
 */
using RoR2;
using UnityEngine;

namespace DotaHero.DrowRanger;

public sealed class DrowStatusVisual : MonoBehaviour
{
    private CharacterBody body;
    private GameObject aura;
    private Transform weaponWisps;
    private Transform muzzle;
    private bool wasActive;
    private void Awake() => body = GetComponent<CharacterBody>();
    private void LateUpdate()
    {
        // Death, or a missing body or health component, counts as inactive, so dying also releases
        // the aura.
        var active = body && body.healthComponent && body.healthComponent.alive && body.HasBuff(DrowRangerBuffs.Marksmanship);
        if (active && !wasActive)
        {
            var prefab = body.skinIndex == 1u ? DrowPresentation.ArcanaMarksmanshipAura : DrowPresentation.MarksmanshipAura;
            if (prefab)
            {
                aura = Instantiate(prefab, transform);
                aura.transform.position = body.footPosition;
                weaponWisps = aura.transform.Find("SourceWeaponWisps");
                var locator = body.modelLocator;
                var child = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
                muzzle = child ? child.FindChild("Muzzle") : null;
                aura.SetActive(true);
                foreach (var system in aura.GetComponentsInChildren<ParticleSystem>()) system.Play(false);
                DrowAudio.Play("marksmanship_target", body.corePosition, 0.7f, transform);
            }
        }
        if (!active && wasActive) Release();
        // This is set even when no prefab exists, so spawning is retried only after the buff ends
        // and returns.
        wasActive = active;
        if (aura)
        {
            aura.transform.position = body.footPosition;
            if (weaponWisps && muzzle) weaponWisps.position = muzzle.position;
        }
    }

    private void Release()
    {
        if (aura)
        {
            foreach (var system in aura.GetComponentsInChildren<ParticleSystem>())
                system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            // Stopped emitters keep their live particles, which get 0.7 seconds to fade before the
            // aura is destroyed.
            Destroy(aura, 0.7f);
        }
        aura = null;
        weaponWisps = null;
        muzzle = null;
    }

    private void OnDisable()
    {
        if (aura) Destroy(aura);
        aura = null;
        // This reset means re-enabling while still buffed spawns a fresh aura.
        wasActive = false;
    }
}
