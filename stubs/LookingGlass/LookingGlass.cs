// Stand-in for the optional LookingGlass tooltip mod: its plug-in id and the two proc-coefficient
// tables (skill name token -> proc coefficient / extra note) that other plug-ins fill by reflection.
using System.Collections.Generic;
using BepInEx;

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public class LookingGlassPlugin : BaseUnityPlugin { }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ProcCoefficientData
    {
        public static Dictionary<string, float> skills = new Dictionary<string, float>();
        public static Dictionary<string, string> skillsAdditional = new Dictionary<string, string>();
    }
}
