/*
 * Builds the Drow Ranger's eight arrow projectile prefabs from one source projectile, which
 * defaults to the Huntress arrow loaded from Addressables. Init clones the source, strips impact,
 * homing and collider parts from that clone, and tunes its physics and lifetime. It then clones
 * that base into piercing, arcana, volley and winter variants, so every later prefab carries the
 * base's settings. Each prefab is registered with Content, and the public fields stay null if Init
 * returns early.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using System;
using R2API;
using RoR2.Skills;
using EntityStates;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2.HudOverlay;
using DotaHero.Modules;

namespace DotaHero.DrowRanger
{
    internal static class DrowRangerProjectiles
    {
        public static GameObject arrow, piercingArrow, arcanaArrow, arcanaPiercingArrow,
            volleyArrow, arcanaVolleyArrow, winterArrow, arcanaWinterArrow;

        /// <summary>
        /// Clones a source prefab and sets the arrow kind on its DrowFrostArrowProjectile, so the
        /// source must already carry that component. The proc coefficient is reset here: Winter
        /// clones use WinterProc even when their source had PiercingProc, and every other kind gets
        /// ArrowProc.
        /// </summary>
        static GameObject Variant(GameObject source, string name, DrowArrowKind kind)
        {
            var clone = PrefabAPI.InstantiateClone(source, name, true);
            clone.GetComponent<DrowFrostArrowProjectile>().kind = kind;
            clone.GetComponent<ProjectileController>().procCoefficient =
                kind == DrowArrowKind.Winter ? DrowBalance.WinterProc : DrowBalance.ArrowProc;
            Content.AddProjectilePrefab(clone);
            return clone;
        }

        public static void Init(GameObject original = null)
        {
            // A prefab passed in by the caller skips the Addressables load.
            if (!original)
                original = AddressablesUtil.Load<GameObject>("RoR2/Junk/Huntress/Arrow.prefab");
            if (!original)
            {
                Log.Error("Huntress arrow prefab missing from Addressables, Drow arrows will not fire.");
                return;
            }
            // The later steps read ProjectileController on the clones without checking, so a
            // prefab lacking it is rejected before any field is assigned.
            if (!original.GetComponent<ProjectileController>())
            {
                Log.Error($"Loaded prefab '{original.name}' is not a projectile prefab; arrows will not fire.");
                return;
            }
            arrow = PrefabAPI.InstantiateClone(original, "DrowArrow", true);
            // Added before any variant is cloned, so every variant inherits it and Variant can
            // find it.
            arrow.AddComponent<DrowFrostArrowProjectile>();
            {
                var single = arrow.GetComponent<ProjectileSingleTargetImpact>();
                if (single) UnityEngine.Object.DestroyImmediate(single);
            }
            // Removes every collider, including those on child objects, so the arrow keeps no
            // contact shape of its own.
            foreach (var col in arrow.GetComponentsInChildren<Collider>())
                UnityEngine.Object.DestroyImmediate(col);
            // Removing the steering and target-finding parts leaves the arrow flying along its
            // launch direction.
            var lockOn = arrow.GetComponent<ProjectileSteerTowardTarget>();
            if (lockOn) UnityEngine.Object.DestroyImmediate(lockOn);
            var seeker = arrow.GetComponent<ProjectileDirectionalTargetFinder>();
            if (seeker) UnityEngine.Object.DestroyImmediate(seeker);
            var body = arrow.GetComponent<Rigidbody>();
            if (body)
            {
                body.useGravity = false;
                // Unity allows only speculative continuous detection on kinematic bodies, so the
                // mode follows isKinematic; gravity is off so the path stays straight.
                body.collisionDetectionMode = body.isKinematic ? CollisionDetectionMode.ContinuousSpeculative : CollisionDetectionMode.ContinuousDynamic;
            }
            var simple = arrow.GetComponent<ProjectileSimple>();
            if (simple)
            {
                // Velocity curves and oscillation are turned off and the lifetime is set to 60
                // seconds.
                simple.enableVelocityOverLifetime = false;
                simple.oscillate = false;
                simple.lifetime = 60f;
            }
            var ctrl = arrow.GetComponent<ProjectileController>();
            if (ctrl)
            {
                ctrl.procCoefficient = DrowBalance.ArrowProc;
            }
            var dmg = arrow.GetComponent<ProjectileDamage>();
            if (dmg) dmg.damageType = DamageType.Generic;
            Content.AddProjectilePrefab(arrow);

            // Clones of arrow copy all the settings above, so these clones must stay after the
            // base is configured.
            piercingArrow = PrefabAPI.InstantiateClone(arrow, "DrowMarksmanshipArrow", true);
            piercingArrow.GetComponent<DrowFrostArrowProjectile>().piercing = true;
            piercingArrow.GetComponent<ProjectileController>().procCoefficient = DrowBalance.PiercingProc;
            Content.AddProjectilePrefab(piercingArrow);

            arcanaArrow = PrefabAPI.InstantiateClone(arrow, "DrowArcanaArrow", true);
            arcanaPiercingArrow = PrefabAPI.InstantiateClone(piercingArrow,
                "DrowArcanaMarksmanshipArrow", true);
            Content.AddProjectilePrefab(arcanaArrow);
            Content.AddProjectilePrefab(arcanaPiercingArrow);

            volleyArrow         = Variant(arrow,         "DrowVolleyArrow",         DrowArrowKind.Multishot);
            arcanaVolleyArrow   = Variant(arcanaArrow,   "DrowArcanaVolleyArrow",   DrowArrowKind.Multishot);
            // Winter variants come from the piercing prefabs and keep their piercing flag, while
            // the volley variants come from the non-piercing ones.
            winterArrow         = Variant(piercingArrow, "DrowWinterArrow",         DrowArrowKind.Winter);
            arcanaWinterArrow   = Variant(arcanaPiercingArrow, "DrowArcanaWinterArrow", DrowArrowKind.Winter);
        }
    }
}
