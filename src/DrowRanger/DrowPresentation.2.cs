using System;
using UnityEngine;
using HG;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.ContentManagement;
using On;
using EV = On.RoR2.EffectManager;
using R2API;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using DotaHero.Modules;

namespace DotaHero.DrowRanger
{
    /// <summary>Loads Drow's effect prefabs and configures the arrow projectiles' presentation.</summary>
    internal static class DrowPresentation
    {
        public static GameObject Impact, PiercingImpact, Explosion, Gust, Marksmanship, PiercingLaunch, ArrowLaunch;
        public static GameObject ArcanaArrowLaunch, ArcanaPiercingLaunch;
        public static GameObject ArcanaImpact, ArcanaPiercingImpact, ArcanaExplosion, ArcanaGust;

        public static void Init()
        {
            DrowAudio.Init();
            DrowFrostVisual.Init();
            Impact = LoadEffect("DrowArrowImpact", "impact", 0.5f);
            PiercingImpact = LoadEffect("DrowPiercingImpact", "impact", 0.7f);
            Explosion = LoadEffect("DrowFrostExplosion", "frost", 0.65f);
            Gust = LoadEffect("DrowGustEffect", "silence", 0.85f);
            Marksmanship = LoadEffect("DrowMarksmanshipEffect", "marksmanship_target", 0.7f);
            PiercingLaunch = LoadEffect("DrowPiercingLaunch", "marksmanship_target", 0.45f);
            ArrowLaunch = LoadEffect("DrowArrowLaunch", null, 0f);
            ArcanaArrowLaunch = LoadEffect("DrowArcanaArrowLaunch", null, 0f);
            ArcanaPiercingLaunch = LoadEffect("DrowArcanaPiercingLaunch", "marksmanship_target", 0.45f);
            ArcanaImpact = LoadEffect("DrowArcanaArrowImpact", "impact", 0.5f);
            ArcanaPiercingImpact = LoadEffect("DrowArcanaPiercingImpact", "impact", 0.7f);
            ArcanaExplosion = LoadEffect("DrowArcanaFrostExplosion", "frost", 0.65f);
            ArcanaGust = LoadEffect("DrowArcanaGustEffect", "silence", 0.85f);
            ConfigureArrow(DrowRangerProjectiles.arcanaArrow, "DrowArcanaArrowGhost", ArcanaImpact);
            ConfigureArrow(DrowRangerProjectiles.arcanaPiercingArrow, "DrowArcanaPiercingArrowGhost", ArcanaPiercingImpact);
            ConfigureArrow(DrowRangerProjectiles.arrow, "DrowArrowGhost", Impact);
            ConfigureArrow(DrowRangerProjectiles.piercingArrow, "DrowPiercingArrowGhost", PiercingImpact);
            ConfigureArrow(DrowRangerProjectiles.volleyArrow, "DrowArrowGhost", Impact);
            ConfigureArrow(DrowRangerProjectiles.arcanaVolleyArrow, "DrowArcanaArrowGhost", ArcanaImpact);
            ConfigureArrow(DrowRangerProjectiles.winterArrow, "DrowPiercingArrowGhost", PiercingImpact, true);
            ConfigureArrow(DrowRangerProjectiles.arcanaWinterArrow, "DrowArcanaPiercingArrowGhost", ArcanaPiercingImpact, true);
            Log.Info("Dota presentation v5: source-based normal/Arcana gust, layered frost arrows and hypothermia death effects.");
        }
        private static void ConfigureArrow(GameObject arrow, string name, GameObject impactEffect, bool winter = false)
        {
            var blueprint = DotaHeroPlugin.bundle.LoadAsset<GameObject>(name);
            if (!blueprint || !arrow) throw new InvalidOperationException("Missing projectile presentation: " + name);
            var ghost = PrefabAPI.InstantiateClone(blueprint, name + (winter ? "WinterRuntime" : "Runtime"), false);
            if (name.Contains("Piercing")) DrowArrowReferenceVisual.Apply(ghost, name.Contains("Arcana"));
            if (winter) { DrowWinterArrowVisual.Apply(ghost); if (name.Contains("Arcana")) DrowArcanaWinterVisual.Apply(ghost); else DrowWinterHelix.Attach(ghost); }
            ghost.AddComponent<ProjectileGhostController>().ParentProjectileDestroyedEvent = new UnityEvent();
            ghost.AddComponent<DrowGhostTrail>();
            ghost.AddComponent<VFXAttributes>().DoNotPool = true;

            var controller = arrow.GetComponent<ProjectileController>();
            controller.ghostPrefabAddress = new AssetReferenceT<GameObject>(string.Empty);
            controller.ghostPrefab = ghost;
            controller.ghostTransformAnchor = null;
            controller.startSound = string.Empty;

            var impact = arrow.GetComponent<ProjectileSingleTargetImpact>();
            if (impact)
            {
                impact.impactEffect = impactEffect;
                impact.enemyHitSound = null;
                impact.hitSound = null;
                impact.hitSoundString = impact.enemyHitSoundString = string.Empty;
            }

            if (controller.ghostPrefabAddress.RuntimeKeyIsValid()) throw new InvalidOperationException("Inherited arrow address still active");
            Log.Info("Projectile " + arrow.name + ": custom ghost=" + ghost.name +
                ", vanilla address cleared, impact=" + impactEffect.name + ".");
        }

        private static GameObject LoadEffect(string name, string sound, float volume)
        {
            var blueprint = DotaHeroPlugin.bundle.LoadAsset<GameObject>(name);
            if (!blueprint) { Log.Error("Missing presentation prefab: " + name); return null; }
            var effect = PrefabAPI.InstantiateClone(blueprint, name + "Runtime", false);
            effect.AddComponent<EffectComponent>().applyScale = true;
            var attributes = effect.AddComponent<VFXAttributes>();
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
            attributes.DoNotPool = true;
            effect.AddComponent<DestroyOnTimer>().duration = name.Contains("GustEffect") ? 5f : 2.6f;
            effect.AddComponent<DrowVfxMotion>().groundMask = LayerIndex.world.mask;
            if (!string.IsNullOrEmpty(sound)) { var s = effect.AddComponent<DrowEffectSound>(); s.sound = sound; s.volume = volume; }
            Content.CreateAndAddEffectDef(effect);
            return effect;
        }

        public static void Spawn(GameObject effect, Vector3 position, float scale, Quaternion? rotation = null)
        {
            if (!effect) return;
            EffectManager.SpawnEffect(effect, new EffectData
            { origin = position, scale = scale, rotation = rotation ?? Quaternion.identity }, true);
        }
    }
}
