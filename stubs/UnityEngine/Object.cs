// Stand-in for the Unity engine's Object, ScriptableObject and Instantiate/Destroy: Instantiate deep-copies a
// GameObject hierarchy and points references inside it at the copies; Destroy is deferred to the end of the World step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{

    public partial class Object
    {
        static int nextId;
        [NonSerialized] internal bool destroyed, pendingDestroy;
        [NonSerialized] int instanceId = ++nextId;
        [NonSerialized] string objName = "";
        public virtual string name { get => objName; set => objName = value ?? ""; }
        internal static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object ob ? this == ob : o == null && IsNull(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // Called for plain (non-GameObject) objects when Instantiate copies them: fields copied, references shared.
        internal virtual Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.instanceId = ++nextId; c.destroyed = false;
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) => Cloner.Clone(original, parent, worldPositionStays, null, null);

        public static void Destroy(Object obj) => World.ScheduleDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => World.ScheduleDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => World.DestroyNow(obj);
        /// <summary>
        /// Empty here, whereas Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object { foreach (var o in World.FindAll(typeof(T), false)) return (T)o; return null; }
        public static T[] FindObjectsOfType<T>() where T : Object { var l = World.FindAll(typeof(T), false); var r = new T[l.Count]; for (int i = 0; i < r.Length; i++) r[i] = (T)l[i]; return r; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// The min and max arguments are dropped, whereas Unity stores them in the attribute's public
    /// min and max fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            World.CallMessage(so, "Awake"); World.CallMessage(so, "OnEnable");
            return so;
        }
    }

    // Deep copy of a GameObject hierarchy (the engine's Instantiate).
    static class Cloner
    {
        const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNullOrDestroyed(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var a = original.CloneAsset(); a.name = original.name + "(Clone)"; return a;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component src, Component dst)>();
            GameObject copy = CopyTree(srcGo.transform, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            copy.name = srcGo.name + "(Clone)";
            Transform t = copy.transform;
            Vector3 wp = srcGo.transform.position; Quaternion wr = srcGo.transform.rotation;
            World.BeginSilent();
            try
            {
                t.SetParentInternal(parent);
                if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
                else if (parent != null && worldStays) { t.position = wp; t.rotation = wr; }
            }
            finally { World.EndSilent(); }
            World.Activate(copy);
            return original is Component c ? map[c] : copy;
        }

        static bool IsNullOrDestroyed(Object o) => Object.IsNull(o);

        static GameObject CopyTree(Transform src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var sgo = src.gameObject;
            var go = new GameObject(sgo, false);
            map[sgo] = go;
            go.name = sgo.name; go.layer = sgo.layer; go.tag = sgo.tag; go.SetActiveSilently(sgo.activeSelf);
            var t = go.transform; map[src] = t;
            t.localPosition = src.localPosition; t.localRotation = src.localRotation; t.localScale = src.localScale;
            foreach (var c in sgo.components)
            {
                if (c is Transform || Object.IsNull(c) || c.pendingDestroy) continue;
                var nc = (Component)CreateInstance(c.GetType());
                go.AttachComponent(nc);
                map[c] = nc; pairs.Add((c, nc));
            }
            foreach (var ch in src.children)
            {
                if (ch.gameObject.pendingDestroy) continue;
                var cgo = CopyTree(ch, map, pairs);
                cgo.transform.AttachTo(t);
            }
            return go;
        }

        internal static object CreateInstance(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch { return System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t); }
        }

        /// <summary>
        /// Unlike Unity's Instantiate, which copies only serialized fields (public ones or those
        /// marked SerializeField), this list takes every field that is not constant, not readonly,
        /// not a delegate and not marked NonSerialized. Private fields are included, so a copy
        /// carries private runtime state that Unity would reset.
        /// </summary>
        static FieldInfo[] Fields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var f)) return f;
                var l = new List<FieldInfo>();
                for (Type b = t; b != null && b != typeof(MonoBehaviour) && b != typeof(Behaviour) && b != typeof(Component) && b != typeof(Object) && b != typeof(object); b = b.BaseType)
                    foreach (var fi in b.GetFields(F))
                        if (!fi.IsLiteral && !fi.IsInitOnly && !fi.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(fi.FieldType)) l.Add(fi);
                return fieldCache[t] = l.ToArray();
            }
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).enabledField = sb.enabledField;
            foreach (var f in Fields(src.GetType()))
            {
                object v = f.GetValue(src);
                if (TryCopy(v, f.FieldType, map, 0, out object nv)) f.SetValue(dst, nv);
            }
            if (dst is ICloneHook h) h.AfterClone(src, map);
        }

        static bool IsPlainValue(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        // Returns false when the field should keep the value the constructor gave it (non-copied kinds).
        static bool TryCopy(object v, Type declared, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = v;
            if (v == null) return true;
            if (v is Object o) { if (map.TryGetValue(o, out var m)) result = m; return true; }
            Type t = v.GetType();
            if (IsPlainValue(t)) return true;
            if (depth > 8) return true;
            if (v is Delegate) return false;
            if (t.IsArray)
            {
                var a = (Array)v; var et = t.GetElementType();
                if (IsPlainValue(et)) { result = a.Clone(); return true; }
                var na = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) { TryCopy(a.GetValue(i), et, map, depth + 1, out var e); na.SetValue(e, i); }
                result = na; return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)v; var nl = (IList)Activator.CreateInstance(t); var et = t.GetGenericArguments()[0];
                foreach (var e in l) { TryCopy(e, et, map, depth + 1, out var ne); nl.Add(ne); }
                result = nl; return true;
            }
            if (t.IsValueType)
            {
                if (t.Namespace == "UnityEngine" || t.Namespace == "System") return true;
                object box = v;
                foreach (var f in Fields(t)) if (TryCopy(f.GetValue(v), f.FieldType, map, depth + 1, out var nv)) f.SetValue(box, nv);
                result = box; return true;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(v is IEnumerable))
            {
                object n = CreateInstance(t);
                foreach (var f in Fields(t)) if (TryCopy(f.GetValue(v), f.FieldType, map, depth + 1, out var nv)) f.SetValue(n, nv);
                result = n; return true;
            }
            return false;
        }
    }

    // Lets an engine component adjust its copy after Instantiate (e.g. to copy internal state).
    interface ICloneHook { void AfterClone(Component source, Dictionary<Object, Object> map); }
}
