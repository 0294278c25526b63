using UnityEngine;

namespace DotaHero.Modules
{
    /// <summary>
    /// Moves the bundle's materials onto the game's standard shader.
    /// </summary>
    internal static class Materials
    {
        private static Shader hotpoo;

        /// <summary>
        /// Keeps the game's standard shader; null leaves every material as it is.
        /// </summary>
        internal static void SetHotpoo(Shader shader) => hotpoo = shader;

        internal static Material ConvertDefaultShaderToHopoo(Material material)
        {
            if (!hotpoo || !material || material.shader == hotpoo) return material;
            // The game's shader names the normal map _NormalTex.
            Texture normal = material.HasProperty("_BumpMap") ? material.GetTexture("_BumpMap") : null;
            Color color = material.HasProperty("_Color") ? material.color : Color.white;
            material.shader = hotpoo;
            if (normal) material.SetTexture("_NormalTex", normal);
            material.color = color;
            return material;
        }
    }
}
