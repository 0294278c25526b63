// Stand-in for the Unity engine's rendering types (plain: values stored, nothing drawn): Renderer and subclasses,
// Mesh, Material, Shader, Texture/Texture2D, Sprite, LineRenderer, TrailRenderer, Camera, MaterialPropertyBlock.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only Off and On exist here; Unity's ShadowCastingMode also has TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    public enum LineAlignment { View }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        Material[] mats = new Material[0];
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        [NonSerialized] MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties?.Copy();
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (block != null) dest.CopyFrom(block); }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0, 1));
        public Gradient colorGradient { get; set; } = new Gradient();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public Vector3 GetPosition(int index) => points[index];
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0, 1));
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        // Points added by AddPosition (or sampled nowhere else); they expire after `time` seconds.
        [NonSerialized] readonly List<(Vector3 p, float t)> pts = new List<(Vector3, float)>();
        void Prune() { pts.RemoveAll(x => Time.time - x.t > time); }
        public int positionCount { get { Prune(); return pts.Count; } }
        public Vector3 GetPosition(int index) { Prune(); return pts[index].p; }
        public void Clear() => pts.Clear();
        public void AddPosition(Vector3 p) => pts.Add((p, Time.time));
    }


    public partial class Camera : Behaviour { }

    public partial class Mesh : Object
    {
        public Mesh() { name = ""; }
        /// <summary>
        /// This returns the stored array itself, so editing it changes the mesh at once. Unity's
        /// Mesh.vertices returns a copy that has to be assigned back.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
    }
    public partial struct BoneWeight { public int boneIndex0; public float weight0; }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>(StringComparer.OrdinalIgnoreCase);
        public Shader() { }
        public Shader(string name) { this.name = name; }
        // Shaders are found by name; a name never seen before gives a new shader of that name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity returns null for a shader it cannot find, but here any non-empty name gives a
            // shader.
            lock (shaders) { if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader(name); return s; }
        }
        /// <summary>
        /// This can be set here and starts at 2000 for every shader. In Unity a shader's
        /// renderQueue is read-only and comes from the shader itself.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; } = 4;
        public virtual int height { get; set; } = 4;
    }
    public partial class Texture2D : Texture
    {
                public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }
    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// This keeps the pivot as passed to Create, relative to the rect. Unity's Sprite.pivot
        /// reports it in pixels, so a centred 100×100 sprite gives (0.5, 0.5) here but (50, 50) in
        /// Unity.
        /// </summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    // A material's named properties (floats, colours/vectors, textures) and render queue.
    public partial class Material : Object
    {
        [Serializable] internal class Props
        {
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
            public Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
            public Props Copy()
            {
                var p = new Props
                {
                    floats = new Dictionary<string, float>(floats), vectors = new Dictionary<string, Vector4>(vectors),
                    textures = new Dictionary<string, Texture>(textures)
                };
                return p;
            }
        }
        internal Props p = new Props();
        Shader sh; int queue = -1;
        public Material(Shader shader) { sh = shader; name = ""; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); sh = source.sh; queue = source.queue; name = source.name; }
        internal override Object CloneAsset() { var m = new Material(this); return m; }
        public Shader shader { get => sh; set => sh = value; }
        public int renderQueue { get => queue >= 0 ? queue : sh != null ? sh.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// This is true only for names already set on this material. Unity answers from the
        /// shader's declared properties.
        /// </summary>
        public bool HasProperty(string n) => p.floats.ContainsKey(n) || p.vectors.ContainsKey(n) || p.textures.ContainsKey(n);
        public float GetFloat(string n) => p.floats.TryGetValue(n, out var v) ? v : 0f;
        public void SetFloat(string n, float v) => p.floats[n] = v;
        public Color GetColor(string n) => p.vectors.TryGetValue(n, out var v) ? (Color)v : Color.clear;
        public void SetColor(string n, Color c) => p.vectors[n] = c;
        public Texture GetTexture(string n) => p.textures.TryGetValue(n, out var t) ? t : null;
        public void SetTexture(string n, Texture t) => p.textures[n] = t;
        public void CopyPropertiesFromMaterial(Material m) { p = m.p.Copy(); }
    }

    public sealed partial class MaterialPropertyBlock
    {
        readonly Material.Props p = new Material.Props();
        public void Clear() { p.floats.Clear(); p.vectors.Clear(); p.textures.Clear(); }
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.CopyFrom(this); return b; }
        internal void CopyFrom(MaterialPropertyBlock o)
        {
            foreach (var kv in o.p.floats) p.floats[kv.Key] = kv.Value;
            foreach (var kv in o.p.vectors) p.vectors[kv.Key] = kv.Value;
            foreach (var kv in o.p.textures) p.textures[kv.Key] = kv.Value;
        }
        public void SetFloat(string n, float v) => p.floats[n] = v;
    }
}
