/*
 * Writes proc-coefficient entries for each Drow skill and relic into another mod's tables, with
 * notes in English or Chinese. Register returns false and changes nothing when the expected type
 * or either dictionary cannot be found.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace DotaHero.DrowRanger;

/// <summary>Reads LookingGlass' public static dictionaries by reflection; the mod remains optional.</summary>
internal static class DrowProcCatalog
{
    internal static bool Register(Assembly lookingGlass, bool chinese)
    {
        // Formats with invariant culture and one decimal place inside a damage style tag, so 1.5f
        // always shows as 1.5 and never as 1,5.
        string Number(float value) => "<style=cIsDamage>" + value.ToString("0.0", CultureInfo.InvariantCulture) + "</style>";
        var type = lookingGlass?.GetType("LookingGlass.ItemStatsNameSpace.ProcCoefficientData", false);
        var skills = type?.GetField("skills", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as IDictionary<string, float>;
        var extra = type?.GetField("skillsAdditional", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as IDictionary<string, string>;
        // The `as` casts yield null if the fields have a different dictionary type, and that case
        // is treated the same as a missing type.
        if (skills == null || extra == null) return false;

        string marksmanshipUpdate = (chinese ? "射手天赋破甲箭触发系数：" : "When Marksmanship procs, arrow proc: ") + Number(1.5f);
        string hypothermiaDeath = (chinese ? "低温症死亡冰爆触发系数：" : "Hypothermia death explosion proc: ") + Number(0f);

        // The key is expanded to a token, for example PIKE becomes DROWRANGER_PIKE_NAME. The proc
        // value overwrites any existing entry. Empty notes remove a stale extra line rather than
        // leaving it.
        void Put(string key, float proc, string notes = "")
        {
            string name = "DROWRANGER_" + key + "_NAME";
            skills[name] = proc;
            if (notes.Length > 0) extra[name] = "\n" + notes; else extra.Remove(name);
        }

        Put("PRIMARY", 1f, marksmanshipUpdate);
        Put("HYPOTHERMIA", 1f, marksmanshipUpdate + "\n" + hypothermiaDeath);
        Put("SECONDARY", 1f, (chinese ? "每波对同一目标命中一次，共 3 波。" : "Per hit, once per target per wave; 3 waves.") + "\n" + hypothermiaDeath);
        Put("UTILITY", 0f, chinese ? "狂风本身不造成命中伤害；施加所选箭矢的效果。" : "Gust deals no hit damage; it applies the selected arrow effect.");
        Put("GLACIER", 0f, chinese ? "冰川与击退不造成命中伤害。" : "Glacier and its knockback deal no hit damage.");
        Put("SPECIAL", -1f, marksmanshipUpdate + "\n" + (chinese ? "主动释放本身不造成命中伤害。" : "Activation itself deals no hit damage."));
        Put("WINTER", 2f, (chinese ? "每名敌人命中一次，最多贯穿 5 名敌人。" : "Once per enemy, piercing up to 5 enemies.") + "\n" + hypothermiaDeath);
        Put("PIKE", -1f);
        Put("BUTTERFLY", -1f);
        Put("DAEDALUS", -1f);
        return true;
    }
}
