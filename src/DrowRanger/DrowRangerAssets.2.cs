using UnityEngine;
using System;

namespace DotaHero.DrowRanger
{
    internal static class DrowProcCatalog
    {
        /// <summary>
        /// Writes proc notes into the stats mod's tables found by reflection, so no compile-time
        /// reference to that mod is needed. Returns false when the mod or either table is absent,
        /// leaving nothing written.
        /// </summary>
        internal static bool Register(System.Reflection.Assembly lookingGlass, bool chinese)
        {
            Func<float, string> Number = value => "<style=cIsDamage>" + value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "</style>";
            var fields = lookingGlass?.GetType("LookingGlass.ItemStatsNameSpace.ProcCoefficientData", false);
            var skills = fields?.GetField("skills", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as System.Collections.Generic.IDictionary<string, float>;
            var extra = fields?.GetField("skillsAdditional", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as System.Collections.Generic.IDictionary<string, string>;
            // Both tables must exist before any write, so a half-registered set of entries cannot
            // occur.
            if (skills == null || extra == null) return false;
            string mark = (chinese ? "射手天赋破甲箭触发系数：" : "When Marksmanship procs, arrow proc: ") + Number(1.5f),
                death = (chinese ? "低温症死亡冰爆触发系数：" : "Hypothermia death explosion proc: ") + Number(0f);
            // Keys follow the skill name tokens, so every entry lines up with the matching skill
            // def's name token.
            void Put(string key, float proc, string notes = "")
            {
                string token = "DROWRANGER_" + key + "_NAME";
                skills[token] = proc;
                // An empty note removes any earlier extra text, so re-registering cannot leave
                // stale notes behind.
                if (notes.Length > 0) extra[token] = "\n" + notes;
                else extra.Remove(token);
            }
            Put("PRIMARY", 1f, mark);
            Put("HYPOTHERMIA", 1f, mark + "\n" + death);
            Put("SECONDARY", 1f, (chinese
                ? "每波对同一目标命中一次，共 3 波。"
                : "Per hit, once per target per wave; 3 waves.") + "\n" + death);
            Put("UTILITY", 0f, chinese ? "狂风本身不造成命中伤害；施加所选箭矢的效果。"
                : "Gust deals no hit damage; it applies the selected arrow effect.");
            Put("GLACIER", 0f, chinese ? "冰川与击退不造成命中伤害。" : "Glacier and its knockback deal no hit damage.");
            // Negative proc values are stored as they stand for skills that never hit on their
            // own.
            Put("SPECIAL", -1f, mark + "\n" + (chinese
                ? "主动释放本身不造成命中伤害。" : "Activation itself deals no hit damage."));
            Put("WINTER", 2f, (chinese
                ? "每名敌人命中一次，最多贯穿 5 名敌人。"
                : "Once per enemy, piercing up to 5 enemies.") + "\n" + death);
            Put("PIKE", -1f, "");
            Put("BUTTERFLY", -1f, "");
            Put("DAEDALUS", -1f, "");
            return true;
        }
    }

    /// <summary>
    /// Asset lookups depend on the plugin bundle; when it is not loaded, every field stays null.
    /// </summary>
    internal static class DrowRangerAssets
    {
        public static GameObject modelPrefab;
        public static GameObject arcanaPrefab;
        public static Sprite iconPrimary, iconSecondary, iconUtility, iconSpecial, iconPassive;
        public static Texture portrait;
        public static Sprite portraitSprite, arcanaPortraitSprite;

        public static void Init()
        {
            var bundle = DotaHeroPlugin.bundle;
            if (!bundle) return;

            // Tries the bare asset name first, then falls back to a case-insensitive suffix match
            // on the full bundle path.
            modelPrefab = bundle.LoadAsset<GameObject>("DrowRangerModel");
            if (!modelPrefab) modelPrefab = LoadBySuffix<GameObject>("drowrangermodel.prefab");
            arcanaPrefab = bundle.LoadAsset<GameObject>("DrowRangerArcanaModel");
            if (!arcanaPrefab) arcanaPrefab = LoadBySuffix<GameObject>("drowrangerarcanamodel.prefab");

            iconPrimary = LoadSprite("iconfrost");
            iconSecondary = LoadSprite("iconmultishot");
            iconUtility = LoadSprite("icongust");
            iconSpecial = LoadSprite("iconmarksmanship");
            // The passive reuses the primary icon, so both are null together if that sprite is
            // missing.
            iconPassive = iconPrimary;
            portrait = LoadTexture("drowportrait");
            portraitSprite = LoadSprite("drowportrait");
            arcanaPortraitSprite = LoadSprite("drowarcanaportrait");

            Log.Info($"model={modelPrefab != null} arcana={arcanaPrefab != null} " +
                $"icons={iconPrimary != null}/{iconSecondary != null}/{iconUtility != null}/{iconSpecial != null} " +
                $"portrait={portrait != null}");
        }

        /// <summary>
        /// Returns the first match in bundle order, so two assets sharing a suffix resolve to
        /// whichever is listed first.
        /// </summary>
        static string FindPath(string suffix)
        {
            foreach (var name in DotaHeroPlugin.bundle.GetAllAssetNames())
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return name;
            return null;
        }

        static T LoadBySuffix<T>(string suffix) where T : UnityEngine.Object
        {
            var path = FindPath(suffix);
            return path != null ? DotaHeroPlugin.bundle.LoadAsset<T>(path) : null;
        }

        /// <summary>
        /// Sprite fallbacks run in order: by name, by path, first sub-asset of the path, then a
        /// whole-texture sprite with a centered pivot. Returns null only after all of them fail.
        /// </summary>
        internal static Sprite LoadSprite(string name)
        {
            // Unlike Init, this does not check for a missing bundle, so a null bundle fails here.
            var bundle = DotaHeroPlugin.bundle;
            var sprite = bundle.LoadAsset<Sprite>(name);
            if (sprite) return sprite;

            var path = FindPath(name + ".png");
            if (path == null) return null;

            sprite = bundle.LoadAsset<Sprite>(path);
            if (sprite) return sprite;

            var subAssets = bundle.LoadAssetWithSubAssets<Sprite>(path);
            if (subAssets.Length > 0 && subAssets[0]) return subAssets[0];

            var tex = bundle.LoadAsset<Texture2D>(path);
            if (!tex) return null;
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Tries the bare name first, then the ".png" path; returns null when neither is found.
        /// </summary>
        static Texture LoadTexture(string name)
        {
            var bundle = DotaHeroPlugin.bundle;
            var tex = bundle.LoadAsset<Texture2D>(name);
            if (tex) return tex;
            var path = FindPath(name + ".png");
            return path != null ? bundle.LoadAsset<Texture2D>(path) : null;
        }
    }
}
