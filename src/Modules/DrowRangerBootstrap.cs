/*
 * Loads base-game assets through Addressables one at a time, then hands them to the hero's setup
 * routines for projectiles, crosshair, survivor and glacier. The Huntress body is required. A
 * failed arrow load only logs a warning, and a failed shader load passes null on to Materials. The
 * Commando skin params feed ItemDisplayAssets.Load together with a mesh dictionary that
 * DrowRangerSurvivor.Init later receives.
 */
using DotaHero.DrowRanger;
using RoR2;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using DotaItemDisplays;

namespace DotaHero.Modules
{
    /// <summary>
    /// Carga los assets base y ensambla cuerpo, proyectiles, crosshair y efectos de Drow Ranger.
    /// </summary>
    internal static class DrowRangerBootstrap
    {
        public const string HuntressBodyKey = "RoR2/Base/Huntress/HuntressBody.prefab";

        // Proyectil de flecha de Huntress (addressable).
        public const string ArrowKey = "RoR2/Junk/Huntress/Arrow.prefab";
        public const string StandardShaderKey = "RoR2/Base/Shaders/HGStandard.shader";

        public static bool Initialized { get; private set; }

        public static IEnumerator InitializeContent()
        {
            if (Initialized)
            {
                yield break;
            }
            // Set before the first yield, so a second call made while loading is still running
            // returns at once, and a run that fails is never retried.
            Initialized = true;

            var huntressBodyLoad = Addressables.LoadAssetAsync<GameObject>(HuntressBodyKey);
            yield return huntressBodyLoad;

            var commandoParamsLoad = Addressables.LoadAssetAsync<SkinDefParams>("RoR2/Base/Commando/skinCommandoDefault_params.asset");
            yield return commandoParamsLoad;
            // The same dictionary is handed to ItemDisplayAssets.Load and then to
            // DrowRangerSurvivor.Init, so both work on one shared map from renderers to meshes.
            var meshOriginals = new Dictionary<SkinnedMeshRenderer, Mesh>();
            yield return ItemDisplayAssets.Load(commandoParamsLoad.Result, meshOriginals);

            var commandoBodyLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            yield return commandoBodyLoad;

            var arrowLoad = Addressables.LoadAssetAsync<GameObject>(ArrowKey);
            yield return arrowLoad;

            var shaderLoad = Addressables.LoadAssetAsync<Shader>(StandardShaderKey);
            yield return shaderLoad;

            // Without the Huntress body nothing else is built. The projectiles, crosshair,
            // survivor and glacier setup are all skipped.
            if (huntressBodyLoad.Status != AsyncOperationStatus.Succeeded || !huntressBodyLoad.Result)
            {
                Log.Error($"Could not load HuntressBody via Addressables ({huntressBodyLoad.Status}).");
                yield break;
            }

            // This only warns. DrowRangerProjectiles.Init below still runs and receives whatever
            // arrowLoad.Result holds.
            if (arrowLoad.Status != AsyncOperationStatus.Succeeded || !arrowLoad.Result)
            {
                Log.Warning("Could not load the Huntress arrow projectile, arrows will not fire.");
            }

            // A failed shader load passes null explicitly instead of reading Result from an
            // operation that did not succeed.
            Materials.SetHotpoo(shaderLoad.Status == AsyncOperationStatus.Succeeded ? shaderLoad.Result : null);

            // Proyectiles, crosshair, survivor y glaciar.
            DrowRangerProjectiles.Init(arrowLoad.Result);
            DrowCrosshair.Init(commandoBodyLoad.Result);
            DrowRangerSurvivor.Init(huntressBodyLoad.Result, meshOriginals, commandoBodyLoad.Result);
            DrowGlacier.Init();

            yield break;
        }
    }
}
