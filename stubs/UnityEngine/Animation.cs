// Stand-in for the Unity engine's animation types (plain): Animator records parameters and calls (read back by
// Get*), AnimationCurve and Gradient hold their keys.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal }


    public partial class RuntimeAnimatorController : Object { }
    public partial class Avatar : Object { }

    public partial struct AnimatorStateInfo
    {
        internal int hash; internal float normTime, len;
        public bool IsName(string name) => Animator.StringToHash(name) == hash || hash == Animator.StringToHash(name.Substring(name.LastIndexOf('.') + 1));
    }

    public partial class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        /// <summary>
        /// Settable here, where it only grows the layer list with weight 1; in Unity layerCount is
        /// read-only.
        /// </summary>
        public int layerCount { get => Math.Max(1, layers.Count); set { while (layers.Count < value) layers.Add(1f); } }
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly HashSet<int> triggers = new HashSet<int>();
        readonly List<float> layers = new List<float> { 1f };
        readonly Dictionary<int, AnimatorStateInfo> states = new Dictionary<int, AnimatorStateInfo>();
        // Calls recorded in order, e.g. "Play:Idle", "SetTrigger:#hash", "CrossFadeInFixedTime:Run".
        [NonSerialized] public readonly List<string> calls = new List<string>();

        public static int StringToHash(string name)
        {
            unchecked { uint h = 2166136261; foreach (char c in name ?? "") { h ^= c; h *= 16777619; } return (int)h; }
        }
        public void SetFloat(string n, float v) => SetFloat(StringToHash(n), v);
        public void SetFloat(int id, float v) => floats[id] = v;
        public float GetFloat(string n) => GetFloat(StringToHash(n));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(string n, bool v) => bools[StringToHash(n)] = v;
        public bool GetBool(string n) => bools.TryGetValue(StringToHash(n), out var v) && v;
        /// <summary>
        /// Triggers set here are never consumed; in Unity a transition that uses a trigger resets
        /// it.
        /// </summary>
        public void SetTrigger(string n) { triggers.Add(StringToHash(n)); calls.Add("SetTrigger:" + n); }
        public void SetLayerWeight(int layer, float w) { while (layers.Count <= layer) layers.Add(0f); layers[layer] = w; }
        /// <summary>
        /// Always false in this stub, whatever was played; Unity returns true when the layer has a
        /// state with that hash.
        /// </summary>
        public bool HasState(int layer, int stateId) => false;
        void Enter(string kind, string state, int layer, float t)
        {
            calls.Add(kind + ":" + state);
            int h = StringToHash(state.Substring(state.LastIndexOf('.') + 1));
            // Every state lasts one second here, so Update adds deltaTime times speed to
            // normalized time; in Unity the length comes from the state's clip.
            states[Math.Max(0, layer)] = new AnimatorStateInfo { hash = h, normTime = Math.Max(0, t), len = 1f };
        }
        public void Play(string state, int layer = -1, float normalizedTime = float.NegativeInfinity) => Enter("Play", state, layer, normalizedTime);
        public void Play(int stateHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { calls.Add("Play:#" + stateHash); states[Math.Max(0, layer)] = new AnimatorStateInfo { hash = stateHash, len = 1f }; }
        /// <summary>
        /// Duration and offset are ignored, so the state switches at once from time 0, while Unity
        /// blends over duration seconds.
        /// </summary>
        public void CrossFadeInFixedTime(string state, float duration, int layer = -1, float offset = 0f) => Enter("CrossFadeInFixedTime", state, layer, 0);
        public void CrossFadeInFixedTime(string state, float duration, int layer, float offset, float normalizedTransitionTime) => Enter("CrossFadeInFixedTime", state, layer, 0);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => states.TryGetValue(layer, out var s) ? s : default;
        public void Update(float deltaTime)
        {
            calls.Add("Update");
            foreach (var k in new List<int>(states.Keys)) { var s = states[k]; s.normTime += deltaTime * speed / Math.Max(s.len, 1e-4f); states[k] = s; }
        }
    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this() { this.time = time; this.value = value; }
        public Keyframe(float time, float value, float inTangent, float outTangent) : this() { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        List<Keyframe> k = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => k.ToArray(); set { k = new List<Keyframe>(value ?? new Keyframe[0]); k.Sort((a, b) => a.time.CompareTo(b.time)); } }
        public static AnimationCurve Linear(float ts, float vs, float te, float ve) { float s = te != ts ? (ve - vs) / (te - ts) : 0; return new AnimationCurve(new Keyframe(ts, vs, 0, s), new Keyframe(te, ve, s, 0)); }
    }

    [Serializable] public partial struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable] public partial struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public partial class Gradient
    {
        GradientColorKey[] ck = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { ck = Sorted(colorKeys); ak = Sorted(alphaKeys); }
        static GradientColorKey[] Sorted(GradientColorKey[] a) { var c = (GradientColorKey[])(a ?? new GradientColorKey[0]).Clone(); Array.Sort(c, (x, y) => x.time.CompareTo(y.time)); return c; }
        static GradientAlphaKey[] Sorted(GradientAlphaKey[] a) { var c = (GradientAlphaKey[])(a ?? new GradientAlphaKey[0]).Clone(); Array.Sort(c, (x, y) => x.time.CompareTo(y.time)); return c; }
    }
}
