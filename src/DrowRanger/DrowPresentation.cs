/*
 * Builds the Drow Ranger's runtime visual effects and projectile ghosts from the plugin's asset
 * bundle, and spawns those effects during play. Init first sets up audio and the frost visual. It
 * then clones each effect prefab through LoadEffect, and builds the two Marksmanship auras. Last,
 * it rewires each arrow projectile with ConfigureArrow, which needs the impact effects to already
 * exist. The public static fields hold the finished prefabs. Spawn and VolleyRelease read them
 * later, so they are null until Init has run.
 */
using R2API;
using UnityEngine;
using RoR2;
using UnityEngine.Events;
using RoR2.Projectile;

namespace DotaHero.DrowRanger;

internal static class DrowPresentation
{
    /// <summary>
    /// Base and Arcana variants are kept in separate fields. Callers choose between them by skin,
    /// as VolleyRelease does with skinIndex 1.
    /// </summary>
    public static GameObject Impact, PiercingImpact, Explosion, Gust, Marksmanship, PiercingLaunch, ArrowLaunch;
    public static GameObject ArcanaArrowLaunch, ArcanaPiercingLaunch, ArcanaImpact, ArcanaPiercingImpact, ArcanaExplosion, ArcanaGust;
    public static GameObject WinterImpact, ArcanaWinterImpact, WinterLaunch, ArcanaWinterLaunch, MultishotLaunch, ArcanaMultishotLaunch;
    public static GameObject ArcanaMarksmanship, MarksmanshipAura, ArcanaMarksmanshipAura;

    public static void Init()
    {
        DrowAudio.Init();
        DrowFrostVisual.Init();
        Impact = LoadEffect("DrowArrowImpact", "impact", .5f);
        PiercingImpact = LoadEffect("DrowPiercingImpact", "impact", .7f);
        Explosion = LoadEffect("DrowFrostExplosion", "frost", .65f);
        Gust = LoadEffect("DrowGustEffect", "silence", .85f);
        Marksmanship = LoadEffect("DrowMarksmanshipEffect", "marksmanship_target", .7f);
        PiercingLaunch = LoadEffect("DrowPiercingLaunch", "marksmanship_target", .45f);
        ArrowLaunch = LoadEffect("DrowArrowLaunch", null, 0f);
        ArcanaArrowLaunch = LoadEffect("DrowArcanaArrowLaunch", null, 0f);
        ArcanaPiercingLaunch = LoadEffect("DrowArcanaPiercingLaunch", "marksmanship_target", .45f);
        ArcanaImpact = LoadEffect("DrowArcanaArrowImpact", "impact", .5f);
        ArcanaPiercingImpact = LoadEffect("DrowArcanaPiercingImpact", "impact", .7f);
        ArcanaExplosion = LoadEffect("DrowArcanaFrostExplosion", "frost", .65f);
        ArcanaGust = LoadEffect("DrowArcanaGustEffect", "silence", .85f);
        // The fourth argument names the bundle prefab to clone, while the first still names the
        // clone and drives its styling. For example, WinterImpact starts from DrowPiercingImpact
        // but is styled and registered as DrowWinterImpactRuntime.
        WinterImpact = LoadEffect("DrowWinterImpact", "impact", .7f, "DrowPiercingImpact");
        ArcanaWinterImpact = LoadEffect("DrowArcanaWinterImpact", "impact", .7f, "DrowArcanaPiercingImpact");
        WinterLaunch = LoadEffect("DrowWinterLaunch", null, 0f, "DrowPiercingLaunch");
        ArcanaWinterLaunch = LoadEffect("DrowArcanaWinterLaunch", null, 0f, "DrowArcanaPiercingLaunch");
        MultishotLaunch = LoadEffect("DrowMultishotLaunch", null, 0f, "DrowArrowLaunch");
        ArcanaMultishotLaunch = LoadEffect("DrowArcanaMultishotLaunch", null, 0f, "DrowArcanaArrowLaunch");
        ArcanaMarksmanship = LoadEffect("DrowArcanaMarksmanshipEffect", "marksmanship_target", .7f, "DrowMarksmanshipEffect");
        MarksmanshipAura = CreateAura(false);
        ArcanaMarksmanshipAura = CreateAura(true);
        // This must run after the effect loads above, because each arrow stores a reference to an
        // impact field. If it ran earlier, the field would still be null.
        ConfigureArrow(DrowRangerProjectiles.arcanaArrow, "DrowArcanaArrowGhost", ArcanaImpact);
        ConfigureArrow(DrowRangerProjectiles.arcanaPiercingArrow, "DrowArcanaPiercingArrowGhost", ArcanaPiercingImpact);
        ConfigureArrow(DrowRangerProjectiles.arrow, "DrowArrowGhost", Impact);
        ConfigureArrow(DrowRangerProjectiles.piercingArrow, "DrowPiercingArrowGhost", PiercingImpact);
        ConfigureArrow(DrowRangerProjectiles.volleyArrow, "DrowArrowGhost", Impact, false, true);
        ConfigureArrow(DrowRangerProjectiles.arcanaVolleyArrow, "DrowArcanaArrowGhost", ArcanaImpact, false, true);
        ConfigureArrow(DrowRangerProjectiles.winterArrow, "DrowPiercingArrowGhost", WinterImpact, true);
        ConfigureArrow(DrowRangerProjectiles.arcanaWinterArrow, "DrowArcanaPiercingArrowGhost", ArcanaWinterImpact, true);
        Log.Info("Drow source-render presentation: structured arrow tails, gust head/wake, debris burst, volley release, Winter impact and glacier formation.");
    }

    /// <summary>
    /// Replaces the arrow projectile's ghost with a styled clone of a bundle prefab and swaps in
    /// the given impact effect. A missing source prefab or projectile throws, so Init fails loudly
    /// instead of leaving an arrow without a ghost.
    /// </summary>
    static void ConfigureArrow(GameObject arrow, string name, GameObject impactEffect, bool winter = false, bool volley = false)
    {
        var source = DotaHeroPlugin.bundle.LoadAsset<GameObject>(name);
        if (!source || !arrow) throw new System.InvalidOperationException("Missing projectile presentation: " + name);

        // The same ghost asset serves both a plain and a Winter arrow, for example
        // DrowPiercingArrowGhost. The different suffix keeps the two clones under distinct names.
        var ghost = PrefabAPI.InstantiateClone(source, name + (winter ? "WinterRuntime" : "Runtime"), false);
        // Name substrings choose the styling: "Piercing" adds the reference visual, and "Arcana"
        // selects the Arcana look. The volley flag only reaches DrowSourceVisual.
        if (name.Contains("Piercing")) DrowArrowReferenceVisual.Apply(ghost, name.Contains("Arcana"));
        DrowSourceVisual.Arrow(ghost, name.Contains("Arcana"), name.Contains("Piercing"), volley);
        if (winter)
        {
            DrowWinterArrowVisual.Apply(ghost);
            // Winter ghosts get the Arcana Winter visual or the helix attachment, never both.
            if (name.Contains("Arcana")) DrowArcanaWinterVisual.Apply(ghost);
            else DrowWinterHelix.Attach(ghost);
        }
        ghost.AddComponent<ProjectileGhostController>().ParentProjectileDestroyedEvent = new UnityEvent();
        ghost.AddComponent<DrowGhostTrail>();
        ghost.AddComponent<VFXAttributes>().DoNotPool = true;

        var controller = arrow.GetComponent<ProjectileController>();
        // An empty address reference stops the controller from loading the ghost it inherited from
        // the vanilla game, so the direct ghostPrefab set below is the one used. The check further
        // down throws if the address still counts as valid.
        controller.ghostPrefabAddress = new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>(string.Empty);
        controller.ghostPrefab = ghost;
        controller.ghostTransformAnchor = null;
        controller.startSound = string.Empty;
        // Not every arrow has a single-target impact component. If it is missing, only the ghost
        // and controller settings apply.
        var impact = arrow.GetComponent<ProjectileSingleTargetImpact>();
        if (impact)
        {
            impact.impactEffect = impactEffect;
            impact.enemyHitSound = null;
            impact.hitSound = null;
            impact.hitSoundString = string.Empty;
            impact.enemyHitSoundString = string.Empty;
        }
        if (controller.ghostPrefabAddress.RuntimeKeyIsValid())
        {
            throw new System.InvalidOperationException("Inherited arrow address still active");
        }
        Log.Info($"Projectile {arrow.name}: custom ghost={ghost.name}, vanilla address cleared, impact={(impactEffect ? impactEffect.name : null)}.");
    }

    /// <summary>
    /// Clones the Marksmanship effect as an inactive aura and styles it as base or Arcana. Unlike
    /// the results of LoadEffect, it gets no EffectDef registration, timer or sound.
    /// </summary>
    static GameObject CreateAura(bool arcana)
    {
        var aura=PrefabAPI.InstantiateClone(DotaHeroPlugin.bundle.LoadAsset<GameObject>("DrowMarksmanshipEffect"),arcana?"DrowArcanaActiveAura":"DrowActiveAura",false);
        aura.SetActive(false);DrowSourceVisual.MarksmanshipAura(aura,arcana);return aura;
    }

    /// <summary>
    /// Clones a bundle prefab into a registered effect. On a missing prefab it logs an error and
    /// returns null, and Spawn then quietly skips that null.
    /// </summary>
    static GameObject LoadEffect(string name, string sound, float volume, string source = null)
    {
        var original = DotaHeroPlugin.bundle.LoadAsset<GameObject>(source ?? name);
        if (!original) { Log.Error("Missing presentation prefab: " + name); return null; }
        var effect = PrefabAPI.InstantiateClone(original, name + "Runtime", false);
        DrowSourceVisual.Effect(effect,name,name.Contains("Arcana"));
        effect.AddComponent<EffectComponent>().applyScale=true;
        var attributes=effect.AddComponent<VFXAttributes>();attributes.vfxPriority=VFXAttributes.VFXPriority.Always;attributes.DoNotPool=true;
        // Effects with GustEffect in their name, such as DrowGustEffect and DrowArcanaGustEffect,
        // last 5 seconds. Every other effect lasts 2.6 seconds.
        effect.AddComponent<DestroyOnTimer>().duration=name.Contains("GustEffect")?5f:2.6f;
        effect.AddComponent<DrowVfxMotion>().groundMask=LayerIndex.world.mask;
        // A null or empty sound key adds no sound component, so the volume argument is ignored in
        // that case, as with the launch effects that pass 0.
        if (!string.IsNullOrEmpty(sound)) { var effectSound = effect.AddComponent<DrowEffectSound>(); effectSound.sound = sound; effectSound.volume = volume; }
        DotaHero.Modules.Content.CreateAndAddEffectDef(effect);
        return effect;
    }

    /// <summary>
    /// A missing rotation becomes identity. Passing true sends the effect over the network rather
    /// than only spawning it locally.
    /// </summary>
    public static void Spawn(GameObject effect, Vector3 position, float scale, Quaternion? rotation = null)
    {
        if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = position, scale = scale, rotation = rotation ?? Quaternion.identity }, true);
    }
    public static void VolleyRelease(RoR2.CharacterBody body,Ray ray)
    {
        // Each step guards against a missing model, ChildLocator or muzzle. If any is absent, the
        // release appears at the aim ray's origin instead.
        var model=body.modelLocator;var child=model&&model.modelTransform?model.modelTransform.GetComponent<ChildLocator>():null;
        var muzzle=child?child.FindChild("Muzzle"):null;
        Spawn(body.skinIndex==1u?ArcanaMultishotLaunch:MultishotLaunch,muzzle?muzzle.position:ray.origin,1f,Util.QuaternionSafeLookRotation(ray.direction));
    }
}
