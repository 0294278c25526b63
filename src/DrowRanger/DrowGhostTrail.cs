/*
 * Lets a projectile ghost's trails and world-space particles outlive the ghost. When the parent
 * projectile is destroyed, or the ghost itself is, Release unparents each of them while keeping
 * its world position, stops new emission and schedules its destruction once the existing trail or
 * particles have faded. The released flag makes the work run once, because both the event and
 * OnDestroy call Release.
 */
#nullable enable

using RoR2.Projectile;
using UnityEngine;
using EntityStates;

namespace DotaHero.DrowRanger {
    /// <summary>Ghost-side trail lifetime. When the projectile is destroyed, its trails and world-space
    /// particle systems are detached, stop emitting and are destroyed once they have faded.</summary>
    public sealed class DrowGhostTrail : MonoBehaviour {
        private TrailRenderer[]? trails;
        private ParticleSystem[]? particles;
        private DrowWinterHelix? winterHelix;
        private bool released;

        private void Awake() {
            // true includes inactive children, so trails that are switched off at this moment are
            // still detached later.
            trails = GetComponentsInChildren<TrailRenderer>(true);
            particles = GetComponentsInChildren<ParticleSystem>(true);
            winterHelix = GetComponent<DrowWinterHelix>();
            GetComponent<ProjectileGhostController>().ParentProjectileDestroyedEvent.AddListener(Release);
        }

        private void Release() {
            if (released) return;
            released = true;
            if (winterHelix) winterHelix.StopSampling();
            if (particles is not null) foreach (ParticleSystem system in particles) if (system) {
                // Local-space systems are left on the ghost, since their particles would jump with
                // the transform, and they are destroyed along with it.
                if (system.main.simulationSpace != ParticleSystemSimulationSpace.World) continue;
                system.transform.SetParent(null, true);
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // Waits for the longest start lifetime plus 0.1 s, e.g. a constantMax of 1.5
                // destroys the system after 1.6 s.
                Destroy(system.gameObject, system.main.startLifetime.constantMax + 0.1f);
            }
            if (trails is null) return;
            foreach (TrailRenderer trail in trails) {
                if (!trail) continue;
                trail.transform.SetParent(null, true);
                trail.emitting = false;
                // trail.time is how long trail points persist, e.g. 0.5 s destroys the trail 0.6 s
                // after release.
                Destroy(trail.gameObject, trail.time + 0.1f);
            }
        }

        private void OnDestroy() => Release();
    }
}
