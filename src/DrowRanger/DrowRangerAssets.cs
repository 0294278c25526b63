/*
 * Loads the hero's model prefabs, skill icons and portraits from the plugin bundle into static
 * fields. Each asset is first looked up by its plain name. If that fails, it falls back to the
 * first bundle path ending in a matching suffix, compared case-insensitively. Missing assets stay
 * null, and the closing log line reports which of them were found.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DotaHero.DrowRanger;

internal static class DrowRangerAssets
{
    public static GameObject modelPrefab;
    public static GameObject arcanaPrefab;
    public static Sprite iconPrimary;
    public static Sprite iconSecondary;
    public static Sprite iconUtility;
    public static Sprite iconSpecial;
    public static Sprite iconPassive;
    public static Texture portrait;
    public static Sprite portraitSprite;
    public static Sprite arcanaPortraitSprite;

    public static void Init()
    {
        var bundle = DotaHeroPlugin.bundle;
        // Without a bundle every field stays null. FindPath would also fail here, because it reads
        // the bundle directly.
        if (!bundle) return;
        modelPrefab = bundle.LoadAsset<GameObject>("DrowRangerModel");
        if (!modelPrefab) modelPrefab = LoadBySuffix<GameObject>("drowrangermodel.prefab");
        arcanaPrefab=bundle.LoadAsset<GameObject>("DrowRangerArcanaModel");
        if(!arcanaPrefab)arcanaPrefab=LoadBySuffix<GameObject>("drowrangerarcanamodel.prefab");
        iconPrimary = LoadSprite("iconfrost");
        iconSecondary = LoadSprite("iconmultishot");
        iconUtility = LoadSprite("icongust");
        iconSpecial = LoadSprite("iconmarksmanship");
        // The passive reuses the primary's frost icon rather than loading its own.
        iconPassive = iconPrimary;
        portrait = LoadTexture("drowportrait");
        portraitSprite = LoadSprite("drowportrait");
        arcanaPortraitSprite = LoadSprite("drowarcanaportrait");
        Log.Info($"model={modelPrefab != null} arcana={arcanaPrefab!=null} " +
                 $"icons={iconPrimary != null}/{iconSecondary != null}/{iconUtility != null}/{iconSpecial!=null} " +
                 $"portrait={portrait != null}");
    }

    /// <summary>
    /// Returns the first matching path in the bundle's listing order. So if two assets share a
    /// suffix, the earlier one wins.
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
        return path == null ? null : DotaHeroPlugin.bundle.LoadAsset<T>(path);
    }

    /// <summary>
    /// Tries the direct name, then the .png path as a sprite, then that path's first sprite
    /// sub-asset. As a last step it builds a sprite from the raw texture, using its full area and a
    /// centred pivot. It returns null only if all of these fail.
    /// </summary>
    internal static Sprite LoadSprite(string name)
    {
        var bundle = DotaHeroPlugin.bundle;
        var sprite = bundle.LoadAsset<Sprite>(name);
        if (sprite) return sprite;
        var path = FindPath(name + ".png");
        if (path == null) return null;
        sprite = bundle.LoadAsset<Sprite>(path);
        if (sprite) return sprite;
        var assets = bundle.LoadAssetWithSubAssets<Sprite>(path);
        if (assets.Length > 0 && assets[0]) return assets[0];
        var texture = bundle.LoadAsset<Texture2D>(path);
        return texture ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f)) : null;
    }

    static Texture LoadTexture(string name)
    {
        var bundle = DotaHeroPlugin.bundle;
        var texture = bundle.LoadAsset<Texture2D>(name);
        if (texture) return texture;
        var path = FindPath(name + ".png");
        return path == null ? null : bundle.LoadAsset<Texture2D>(path);
    }
}
