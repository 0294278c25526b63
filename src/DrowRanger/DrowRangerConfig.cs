/*
 * Binds the Drow config entries for audio, model scale and skill tuning to the plugin's config
 * file. The entries stay null until Init has run.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DotaHero.DrowRanger;

internal static class DrowRangerConfig
{
    public static ConfigEntry<float> ModelScale, SoundVolume;
    public static ConfigEntry<float> PrimaryDamage, MultishotDamage, GustRadius, PierceDamage;

    public static void Init()
    {
        var cfg = DotaHeroPlugin.instance.ModConfig;
        // Only these two entries carry an acceptable range. The four damage and radius entries
        // below accept any float.
        SoundVolume = cfg.Bind("Audio", "SoundVolume", 0.75f, new ConfigDescription("Dota skill sound volume, multiplied by game master/SFX volume. 0 disables it.", new AcceptableValueRange<float>(0f, 1f)));
        ModelScale = cfg.Bind("Visual", "ModelScale", 1.2f, new ConfigDescription("Model and hurtbox scale relative to the imported 1.8m hero. Restart to apply.", new AcceptableValueRange<float>(1f, 1.5f)));
        PrimaryDamage = cfg.Bind("DesignV05.Skills", "PrimaryDamage", 2.6f, "M1 arrow damage coefficient.");
        MultishotDamage = cfg.Bind("DesignV05.Skills", "MultishotDamage", 3.6f, "Damage per Multishot arrow.");
        GustRadius = cfg.Bind("DesignV05.Gust", "Radius", 16f, "Forward Gust travel range in meters.");
        PierceDamage = cfg.Bind("DesignV05.Marksmanship", "PierceDamage", 3.9f, "Armor-piercing arrow damage coefficient.");
    }
}
