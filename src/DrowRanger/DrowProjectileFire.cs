/*
 * Shared projectile helpers for the Drow skill states. ProjectileSpeed asks DrowBalance for the
 * speed, passing whether the Pike relic is equipped. Fire chooses a prefab by arrow kind, piercing
 * flag and skin, launches it, and spawns a launch effect at the model's Muzzle child.
 * HasNearbyEnemy feeds the primary's pierce roll, and Weapon finds the state machine that Gust
 * inspects and cancels.
 */
namespace DotaHero.DrowRanger;

using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

internal static class DrowProjectileFire
{
    public static float ProjectileSpeed(CharacterBody body, float baseSpeed)
    {
        var loadout = DrowLoadout.Of(body);
        return DrowBalance.ProjectileSpeed(baseSpeed, loadout && loadout.Relic == DrowRelic.Pike);
    }

    public static void Fire(CharacterBody owner, Ray ray, float damage, bool crit, float baseSpeed,
        bool piercing = false, DrowArrowKind kind = DrowArrowKind.Primary,
        System.Collections.Generic.HashSet<HealthComponent> wave = null)
    {
        // Skin index 1 selects the arcana variants of both the prefabs and the effects below.
        bool arcana = owner.skinIndex == 1;
        // The kind is checked first: Winter and Multishot each map to their own prefab whatever
        // the piercing flag says. Only other kinds look at the piercing flag.
        var prefab = kind == DrowArrowKind.Winter
            ? arcana ? DrowRangerProjectiles.arcanaWinterArrow : DrowRangerProjectiles.winterArrow
            : kind == DrowArrowKind.Multishot
                ? arcana ? DrowRangerProjectiles.arcanaVolleyArrow : DrowRangerProjectiles.volleyArrow
                : piercing
                    ? arcana ? DrowRangerProjectiles.arcanaPiercingArrow : DrowRangerProjectiles.piercingArrow
                    : arcana ? DrowRangerProjectiles.arcanaArrow : DrowRangerProjectiles.arrow;
        var info = new FireProjectileInfo
        {
            projectilePrefab = prefab,
            position = ray.origin,
            rotation = Util.QuaternionSafeLookRotation(ray.direction),
            owner = owner.gameObject,
            damage = damage,
            crit = crit,
            speedOverride = ProjectileSpeed(owner, baseSpeed),
            useSpeedOverride = true,
        };
        if (kind == DrowArrowKind.Primary)
        {
            // Primary arrows go through FireProjectile on whichever peer calls it. Other kinds are
            // created directly on the server so the spawned instance can be handed the wave hit
            // set.
            ProjectileManager.instance.FireProjectile(info);
        }
        else
        {
            // On a client this return also skips the launch effect for non-primary kinds.
            if (!NetworkServer.active)
                return;
            // The set reference is assigned as passed, so arrows given the same set share one
            // collection, and a null set stays null.
            ProjectileManager.instance.FireProjectileImmediateServer(info).GetComponent<DrowFrostArrowProjectile>().waveHits = wave;
        }
        // Plain volley arrows get no launch effect. Winter and piercing shots use the special
        // effect, and the Winter one is drawn at scale 1.5.
        if (kind != DrowArrowKind.Multishot || piercing)
        {
            var locator = owner.modelLocator;
            var children = locator && locator.modelTransform
                ? locator.modelTransform.GetComponent<ChildLocator>()
                : null;
            // If there is no model, no ChildLocator or no Muzzle child, the effect falls back to
            // the ray origin.
            var muzzle = children ? children.FindChild("Muzzle") : null;
            bool special = piercing || kind == DrowArrowKind.Winter;
            DrowPresentation.Spawn(
                arcana
                    ? special ? DrowPresentation.ArcanaPiercingLaunch : DrowPresentation.ArcanaArrowLaunch
                    : special ? DrowPresentation.PiercingLaunch : DrowPresentation.ArrowLaunch,
                muzzle ? muzzle.position : ray.origin, kind == DrowArrowKind.Winter ? 1.5f : 1f, info.rotation);
        }
    }

    public static bool HasNearbyEnemy(CharacterBody body)
    {
        foreach (var target in CharacterBody.readOnlyInstancesList)
        {
            // 225 is 15 squared, so the radius is 15 units without taking a square root. The check
            // skips the caller, dead or destroyed bodies, the caller's own team and
            // TeamIndex.None. It returns on the first match.
            if (target && target != body && target.healthComponent && target.healthComponent.alive &&
                target.teamComponent && body.teamComponent &&
                target.teamComponent.teamIndex != body.teamComponent.teamIndex &&
                target.teamComponent.teamIndex != TeamIndex.None &&
                (target.corePosition - body.corePosition).sqrMagnitude <= 225f)
                return true;
        }
        return false;
    }

    public static EntityStateMachine Weapon(GameObject go)
    {
        // Returns the first machine named Weapon, or null if there is none.
        foreach (var machine in go.GetComponents<EntityStateMachine>())
            if (machine.customName == "Weapon") return machine;
        return null;
    }
}
