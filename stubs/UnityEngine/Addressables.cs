// Stand-in for Unity's Addressables: LoadAssetAsync<T>(key) is served from a catalog that the game stand-in fills with
// Addressables.Register(key, load). The load runs once per key (as assets, outside the scene) and the same object is
// returned for the same key afterwards; an unknown key or a result of the wrong type fails (Status Failed, Result null).
// The handle is complete when returned; yielded in a coroutine it resumes on the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public partial struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal sealed class Op { public TObject result; public AsyncOperationStatus status; public bool yielded; }
        readonly Op op;
        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status) { op = new Op { result = result, status = status }; }
        public AsyncOperationStatus Status => op?.status ?? AsyncOperationStatus.None;
        public TObject Result => op != null ? op.result : default;
        public TObject WaitForCompletion() => Result;
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() { if (op == null || op.yielded) return false; op.yielded = true; return true; }
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        static readonly Dictionary<string, Func<Object>> catalog = new Dictionary<string, Func<Object>>(StringComparer.Ordinal);
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.Ordinal);

        public static void Register(string key, Func<Object> load) { lock (catalog) { catalog[key] = load; loaded.Remove(key); } }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string k = key is AssetReference ar ? ar.AssetGUID : key?.ToString();
            Object obj = null; Exception err = null;
            try { obj = Resolve(k); }
            catch (Exception e) { err = e; }
            if (obj is TObject t && obj) return new AsyncOperationHandle<TObject>(t, AsyncOperationStatus.Succeeded);
            err = err ?? new Exception(obj == null ? "InvalidKeyException: No Location found for Key=" + k : "Asset at key " + k + " is a " + obj.GetType().Name + ", not " + typeof(TObject).Name);
            Debug.LogError(err.Message);
            return new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed);
        }

        static Object Resolve(string key)
        {
            if (key == null) return null;
            Func<Object> load;
            lock (catalog)
            {
                if (loaded.TryGetValue(key, out var o) && o) return o;
                if (!catalog.TryGetValue(key, out load)) return null;
            }
            var r = World.LoadAsAsset(load);
            lock (catalog) loaded[key] = r;
            return r;
        }
    }

    [Serializable]
    public partial class AssetReference
    {
        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid; }
        [SerializeField] string m_AssetGUID;
        public string AssetGUID => m_AssetGUID;
        public override string ToString() => "[" + m_AssetGUID + "]";
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
    }

    [Serializable]
    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}
