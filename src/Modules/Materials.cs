using UnityEngine;

namespace DotaHero.Modules
{
    /// <summary>
    /// Moves the bundle's materials onto the game's standard shader.
    /// </summary>
    internal static class Materials
    {
        private static Shader hotpoo;
        private static readonly string[] textureNames = { "_MainTex", "_BumpMap", "_EmissionMap" };

        /// <summary>
        /// Keeps the game's standard shader; null leaves every material as it is.
        /// </summary>
        internal static void SetHotpoo(Shader shader) => hotpoo = shader;

        internal static Material ConvertDefaultShaderToHopoo(Material material)
        {
            if (!hotpoo || !material || material.shader == hotpoo) return material;
            var textures = new Texture[textureNames.Length];
            for (int i = 0; i < textureNames.Length; i++)
                if (material.HasProperty(textureNames[i])) textures[i] = material.GetTexture(textureNames[i]);
            Color color = material.HasProperty("_Color") ? material.color : Color.white;
            material.shader = hotpoo;
            for (int i = 0; i < textureNames.Length; i++)
                if (textures[i]) material.SetTexture(textureNames[i], textures[i]);
            material.color = color;
            return material;
        }
    }
}
