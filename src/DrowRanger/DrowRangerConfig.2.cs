using BepInEx.Configuration;

namespace DotaHero.DrowRanger
{
    /// <summary>
    /// Bind must run before any code reads these entries, or those reads get null.
    /// </summary>
    internal static class DrowRangerConfig
    {
        public static ConfigEntry<float> ModelScale, SoundVolume, PrimaryDamage, MultishotDamage, GustRadius, PierceDamage;

        public static void Init()
        {
            var c = DotaHeroPlugin.instance.ModConfig;
            // The range clamps to 0..1; 0 mutes the sounds entirely.
            SoundVolume = c.Bind("Audio", "SoundVolume", 0.75f, new ConfigDescription(
                "Dota skill sound volume, multiplied by game master/SFX volume. 0 disables it.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Read once at setup, which is why a restart is needed for a change to apply.
            ModelScale = c.Bind("Visual", "ModelScale", 1.2f, new ConfigDescription(
                "Model and hurtbox scale relative to the imported 1.8m hero. Restart to apply.", new AcceptableValueRange<float>(1f, 1.5f)));
            PrimaryDamage = c.Bind("DesignV05.Skills", "PrimaryDamage", 2.6f, "M1 arrow damage coefficient.");
            MultishotDamage = c.Bind("DesignV05.Skills", "MultishotDamage", 3.6f, "Damage per Multishot arrow.");
            GustRadius = c.Bind("DesignV05.Gust", "Radius", 16f, "Forward Gust travel range in meters.");
            PierceDamage = c.Bind("DesignV05.Marksmanship", "PierceDamage", 3.9f, "Armor-piercing arrow damage coefficient.");
        }
    }
}
