// Stand-in for the Unity engine's GameObject, Component, Behaviour and MonoBehaviour: components, active state,
// layers/tags and the lookups over the hierarchy (GetComponent(s)(InChildren/InParent)).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        bool activeSelfField = true;
        Transform tr;
        /// <summary>
        /// Any int is accepted here; Unity requires a layer from 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the tag
        /// manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tr = new Transform(); AttachComponent(tr);
            tr.AttachTo(null);
            if (components != null) foreach (var t in components) AddComponent(t);
        }
        internal GameObject(GameObject cloneOf, bool unused) { tr = new Transform(); AttachComponent(tr); }

        public Transform transform => tr;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (tr.parentT == null || tr.parentT.gameObject.activeInHierarchy);
        internal bool inScene { get { var t = tr; while (t.parentT != null) t = t.parentT; return !t.gameObject.asset && !destroyed; } }
        internal bool live => !destroyed && activeInHierarchy && inScene;
        internal void SetActiveSilently(bool v) => activeSelfField = v;
        public void SetActive(bool value)
        {
            if (activeSelfField == value || destroyed) return;
            activeSelfField = value;
            World.Refresh(this);
        }

        internal void AttachComponent(Component c) { c.go = this; components.Add(c); if (c is Collider col) World.colliders.Add(col); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (destroyed) return null;
            if (t == typeof(Transform)) return tr;
            var c = (Component)Cloner.CreateInstance(t);
            AttachComponent(c);
            World.RefreshComponent(c);
            return c;
        }

        /// <summary>
        /// Components pending destruction are skipped by every lookup here; in Unity, Destroy is
        /// deferred and lookups still return them until the end of the frame.
        /// </summary>
        static bool Alive(Component c) => !IsNull(c) && !c.pendingDestroy;
        public T GetComponent<T>() { foreach (var c in components) if (c is T t && Alive(c)) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (type.IsInstanceOfType(c) && Alive(c)) return c; return null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in components) if (c is T t && Alive(c)) results.Add(t); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var s = GetComponent<T>(); if (s != null) return s;
            foreach (var ch in tr.children) { var r = ch.gameObject.GetComponentInChildren<T>(includeInactive); if (r != null) return r; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(includeInactive, results); }
        void Collect<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeSelfField) return;
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T t && Alive(c)) results.Add(t);
            foreach (var ch in tr.children) ch.gameObject.Collect(includeInactive, results);
        }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parentT)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }


    public partial class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        internal virtual void OnEngineDestroy() { }
        [NonSerialized] internal bool engineLive;
        internal virtual void OnEngineLive(bool live) { }
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] internal bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set { if (enabledField == value) return; enabledField = value; if (go != null) World.RefreshComponent(this); }
        }
        public bool isActiveAndEnabled => enabledField && go != null && go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, live, started, startQueued;
        public Coroutine StartCoroutine(IEnumerator routine) => World.StartCoroutine(this, routine);
    }
}
