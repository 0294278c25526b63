/*
 * Blocking Addressables loader that returns the asset or null and reports problems to the log
 * instead of throwing.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DotaHero.Modules
{
    internal static class AddressablesUtil
    {
        // Native assets are resolved by their Addressables keys.
        public static T Load<T>(string key) where T : Object
        {
            try
            {
                // WaitForCompletion blocks until the load finishes. A null asset is logged but
                // still returned, and any exception yields null.
                T asset = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
                if (!asset)
                    Log.Error("Addressables key resolved to null: " + key);
                return asset;
            }
            catch (System.Exception e)
            {
                Log.Error("Addressables load failed for " + key + ": " + e);
                return null;
            }
        }
    }
}
