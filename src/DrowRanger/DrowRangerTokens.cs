/*
 * Registers every display string for the survivor in English ("en") and Simplified Chinese
 * ("zh-CN"). Each key is prefixed with DrowRangerSurvivor.PREFIX. Single strings go through Add,
 * while skill and relic entries go through Pair, which expands one base key into a _NAME key and a
 * _DESC key.
 */
using R2API;

namespace DotaHero.DrowRanger
{
    internal static class DrowRangerTokens
    {
        /// <summary>
        /// The keys NAME, SUBTITLE, SKIN_DEFAULT_NAME and SKIN_ARCANA_NAME must match the tokens
        /// built in DrowRangerSurvivor.SetupBody and SetupSkins, or those fields show raw keys.
        /// </summary>
        public static void Init()
        {
            Add("NAME", "Drow Ranger", "卓尔游侠");
            Add("SUBTITLE", "Frost Archer", "霜之射手");
            // The skin name tokens are read by the two SkinDefs in DrowRangerSurvivor.SetupSkins,
            // default first and then arcana.
            Add("SKIN_DEFAULT_NAME", "Drow Ranger", "卓尔游侠");
            Add("SKIN_ARCANA_NAME", "Dread Retribution", "仇尽寂灭");
            // Each language's description is assembled by string concatenation. The "\n\n"
            // sequences separate the tip paragraphs, and the <style> tags are markup kept inside
            // the text itself.
            Add("DESCRIPTION", "Drow Ranger excels at controlling distance and breaking through enemy defenses with deadly arrows." +
                "<style=cSub>\n\n< ! >Keep enemies at a distance to make the most of Marksmanship. Her bolts travel slowly, so aim carefully to hit distant targets." +
                "\n\n< ! >Frost Arrows slow dangerous foes. Hypothermia turns crowds into chain explosions." +
                "\n\n< ! >Gust creates room to retreat, while Glacier provides a temporary vantage point." +
                "\n\n< ! >Choose an exclusive relic to improve your range, survival or critical strikes.</style>",
                "卓尔游侠是一位擅长控制距离、以致命箭矢击破敌人防御的射手。" +
                "<style=cSub>\n\n< ! >与敌人保持距离，才能充分发挥射手天赋的威力。但发射的弩箭飞行速度较慢，需要瞄准才能击中远处的目标。" +
                "\n\n< ! >霜冻之箭能拖慢危险的敌人，低温症则能让成群敌人陷入连环冰爆。" +
                "\n\n< ! >狂风可以为撤退创造空间，冰川提供临时的制高点。" +
                "\n\n< ! >选择适合自己的专属装备，强化射程、生存或暴击。</style>");
            // OUTRO_FLAVOR and OUTRO_FAILURE are registered with the same prefix as every other
            // key, so they resolve only while PREFIX stays unchanged.
            Add("OUTRO_FLAVOR", "Traxex leaves the frozen wastes behind.", "崔希丝把冰封荒原留在了身后。");
            Add("OUTRO_FAILURE", "The frost claims another hunter.", "霜冻又吞没了一名猎人。");

            // RELIC_TITLE is a single string, so it uses Add rather than Pair and gets no _NAME or
            // _DESC suffix.
            Add("RELIC_TITLE", "Exclusive Relic", "专属装备");
            // For example, this call produces DROWRANGER_PIKE_NAME and DROWRANGER_PIKE_DESC, each
            // registered in both languages.
            Pair("PIKE", "Hurricane Pike", "飓风长戟",
                "Primary arrows deal full damage within <style=cIsUtility>50m</style>, retaining <style=cIsDamage>75%</style> beyond <style=cIsUtility>100m</style>. Hits <style=cIsUtility>knock back</style> non-boss enemies within <style=cIsUtility>12m</style>. All arrow projectiles travel <style=cIsUtility>50% faster</style>.",
                "普通攻击在<style=cIsUtility>50米</style>内造成全额伤害，<style=cIsUtility>100米</style>外仍保留<style=cIsDamage>75%的伤害</style>。命中<style=cIsUtility>12米</style>内的非首领敌人时，将其<style=cIsUtility>击退</style>。所有箭矢的飞行速度提高<style=cIsUtility>50%</style>。");
            Pair("BUTTERFLY", "Butterfly", "蝴蝶",
                "Increase attack speed by <style=cIsDamage>20%</style>. Gain a <style=cIsHealing>30% chance to block damage</style>. Stacks with Tougher Times with diminishing returns.",
                "攻击速度提高<style=cIsDamage>20%</style>。获得<style=cIsHealing>30%的概率格挡受到的伤害</style>，可与艰难时光叠加，但收益递减。");
            Pair("DAEDALUS", "Daedalus", "代达罗斯之殇",
                "Gain <style=cIsDamage>30% critical strike chance</style>. Critical strikes deal <style=cIsDamage>225% damage</style>, before other critical damage bonuses.",
                "暴击率提高<style=cIsDamage>30%</style>。暴击造成<style=cIsDamage>225%的伤害</style>，可叠加其他暴击伤害加成。");
            // PRIMARY and HYPOTHERMIA both describe 260% damage. Any change to the values in one
            // description has to be copied into the Chinese text as well, because the two
            // languages are separate literals.
            Pair("PRIMARY", "Frost Arrows", "霜冻之箭",
                "<style=cIsUtility>Frost</style>. Fire an arrow for <style=cIsDamage>260% damage</style>.",
                "<style=cIsUtility>霜冻</style>。射出一支箭矢，造成<style=cIsDamage>260%的伤害</style>。");
            Pair("HYPOTHERMIA", "Hypothermia", "低温症",
                "<style=cIsDamage>Hypothermia</style>. Fire an arrow for <style=cIsDamage>260% damage</style>. Afflicted enemies explode on death.",
                "<style=cIsDamage>低温症</style>。射出一支箭矢，造成<style=cIsDamage>260%的伤害</style>。受影响的敌人死亡时会爆炸。");
            Pair("SECONDARY", "Multishot", "数箭齐发",
                "Fire <style=cIsDamage>3 waves</style> of piercing arrows for <style=cIsDamage>3x360% damage</style>. Each wave applies your selected arrow effect. Attack speed shortens the channel at half efficiency.",
                "连续射出<style=cIsDamage>3波</style>贯穿箭矢，合计造成<style=cIsDamage>3x360%的伤害</style>。每波施加所选箭矢的效果。攻击速度对引导速度的提升效果减半。");
            Pair("UTILITY", "Gust", "狂风",
                "<style=cIsDamage>Stunning</style>. Release a gust that <style=cIsUtility>knocks enemies back</style> and applies <style=cIsUtility>3 stacks</style> of your arrow effect. Leap backwards and gain <style=cIsUtility>50% movement speed</style> for <style=cIsUtility>4s</style>.",
                "<style=cIsDamage>眩晕</style>。释放狂风，<style=cIsUtility>击退</style>前方敌人并施加<style=cIsUtility>3层</style>所选箭矢的效果。自身向后跃起，移动速度提高<style=cIsUtility>50%</style>，持续<style=cIsUtility>4秒</style>。");
            Pair("GLACIER", "Glacier", "冰川",
                "Raise a towering <style=cIsUtility>glacier</style> beneath you for <style=cIsUtility>8s</style>, lifting you to its summit and <style=cIsUtility>knocking nearby enemies back</style>.",
                "在脚下升起一座高耸的<style=cIsUtility>冰川</style>，将自身抬至顶部并<style=cIsUtility>击退</style>附近敌人。冰川持续<style=cIsUtility>8秒</style>。");
            Pair("SPECIAL", "Marksmanship", "射手天赋",
                "<style=cIsUtility>Passive</style>: With no enemies within <style=cIsUtility>15m</style>, primary arrows have a <style=cIsDamage>30%</style> chance to become <style=cIsDamage>armor-piercing arrows</style> for <style=cIsDamage>390% damage</style>.\n<style=cIsUtility>Activate</style>: Increase this chance to <style=cIsDamage>100%</style> for <style=cIsUtility>5s</style>, or <style=cIsDamage>50%</style> with nearby enemies.",
                "<style=cIsUtility>被动</style>：周围<style=cIsUtility>15米</style>内没有敌人时，普通攻击有<style=cIsDamage>30%</style>的概率射出<style=cIsDamage>破甲箭</style>，造成<style=cIsDamage>390%的伤害</style>。\n<style=cIsUtility>主动</style>：触发概率提高至<style=cIsDamage>100%</style>，持续<style=cIsUtility>5秒</style>；附近有敌人时为<style=cIsDamage>50%</style>。");
            // The numbers in these descriptions are plain text. Changing a skill's real values
            // does not update them, so both language strings need editing by hand.
            Pair("WINTER", "Winter Strike", "凛冬一击",
                "Briefly wind up, then fire an <style=cIsDamage>armor-piercing arrow</style> for <style=cIsDamage>1600% damage</style>, piercing up to <style=cIsDamage>5 enemies</style> and applying <style=cIsUtility>10 stacks</style> of your arrow effect. The windup cannot be cancelled voluntarily.",
                "短暂蓄力后射出一支<style=cIsDamage>破甲箭</style>，造成<style=cIsDamage>1600%的伤害</style>，最多贯穿<style=cIsDamage>5名敌人</style>并施加<style=cIsUtility>10层</style>所选箭矢的效果。蓄力无法主动取消。");

            // Keyword entries carry their own name and body styling in one string, so they use Add
            // with the full KEYWORD_ key instead of Pair.
            Add("KEYWORD_FROST", "<style=cKeywordName>Frost</style><style=cSub>Reduce remaining movement speed by 15% per stack for 3s. Stacks up to 10 times. Hits refresh all stacks. Does not freeze enemies.</style>",
                "<style=cKeywordName>霜冻</style><style=cSub>每层使剩余移动速度降低15%，持续3秒。最多叠加10层，再次命中刷新持续时间。不会使敌人完全冻结。</style>");
            Add("KEYWORD_HYPOTHERMIA", "<style=cKeywordName>Hypothermia</style><style=cSub>Stacks up to 10 times for 7s. On death, explode for 150%–600% damage in a 2–12m radius based on stacks. Explosions spread Hypothermia and can chain. Does not slow enemies.</style>",
                "<style=cKeywordName>低温症</style><style=cSub>持续7秒，最多叠加10层。死亡时依层数在2至12米内爆炸，造成150%至600%的伤害。爆炸会传播低温症并引发连爆。不会使敌人减速。</style>");
            // The range figures here and in the Hurricane Pike description are separate literals
            // and must be kept consistent by hand.
            Add("KEYWORD_RANGE", "<style=cKeywordName>Arrow range</style><style=cSub>Primary arrow damage falls beyond 40m, retaining 60% at 80m. Hurricane Pike extends this range.</style>",
                "<style=cKeywordName>箭矢射程</style><style=cSub>普通攻击伤害在40米后逐渐衰减，80米外保留60%。飓风长戟可延长有效射程。</style>");
            Add("KEYWORD_ARMOR", "<style=cKeywordName>Armor-piercing</style><style=cSub>Ignores positive armor. Can critically strike and retains the selected arrow effect.</style>",
                "<style=cKeywordName>破甲箭</style><style=cSub>无视敌人的护甲加成。可以暴击，并保留所选箭矢的效果。</style>");
        }
        /// <summary>
        /// Expands one base key into two token pairs. An empty key would produce plain "_NAME" and
        /// "_DESC" suffixes after the prefix.
        /// </summary>
        private static void Pair(string key, string enName, string zhName, string enDesc, string zhDesc)
        {
            Add(key + "_NAME", enName, zhName);
            Add(key + "_DESC", enDesc, zhDesc);
        }
        /// <summary>
        /// Registers the same full key once per language, so every token in this class exists in
        /// both languages.
        /// </summary>
        private static void Add(string key, string en, string zh)
        {
            LanguageAPI.Add(DrowRangerSurvivor.PREFIX + key, en, "en");
            LanguageAPI.Add(DrowRangerSurvivor.PREFIX + key, zh, "zh-CN");
        }
    }
}
