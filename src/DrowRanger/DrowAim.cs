/*
 * Builds the aim ray for Drow's projectiles. The body's aim is first adjusted for the camera, then
 * resolved against bullet-blocking colliders. The game's trajectory aim assist then bends it when
 * the projectile is fast enough.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger
{
    internal static class DrowAim
    {
        public static Ray GetProjectileRay(GameObject owner, Ray bodyAim, float projectileSpeed)
        {
            var ray = CameraRigController.ModifyAimRayIfApplicable(bodyAim, owner, out var rayDistance);
            var body = owner.GetComponent<CharacterBody>();
            // The predicate is true only for hurtboxes whose body is on the owner's team. The
            // reach is 1000 plus the camera's extra ray distance.
            var intended = DrowAimGeometry.Resolve(bodyAim, ray, owner.transform, LayerIndex.CommonMasks.bullet, 1000 + rayDistance, collider => {
                var target = collider.GetComponent<HurtBox>();
                var targetBody = target && target.healthComponent ? target.healthComponent.body : null;
                return targetBody && body && targetBody.teamComponent && body.teamComponent && targetBody.teamComponent.teamIndex == body.teamComponent.teamIndex;
            });
            if (projectileSpeed >= TrajectoryAimAssist.aimTrajectoryAssistMinProjectileSpeed.value) {
                TrajectoryAimAssist.ApplyTrajectoryAimAssist(ref intended, projectileSpeed * TrajectoryAimAssist.aimTrajectoryAssistProjectileDistanceScale.value, owner, 1);
            }
            return intended;
        }
    }
}
