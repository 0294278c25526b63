// Stand-in for the Unity engine's AssetBundle: LoadFromFile reads a plain text bundle (null when the file is missing).
//
// Bundle text format (one statement per line; blank lines and lines starting with '#' are ignored; tokens split on
// spaces, a token may be "double quoted"). An asset starts with an unindented line; its indented lines follow it:
//   bundle <name>                          optional, the bundle's name (default: the file name)
//   texture <path> [w h]                   a Texture2D (blank pixels), default 4x4
//   sprite <path> [w h]                    a Sprite over its own Texture2D; the texture is a sub-asset, so
//                                          LoadAsset<Texture2D>(same path) gives it
//   material <path> [shader]               a Material; then property lines until the next asset:
//     float <prop> <v> | int <prop> <v> | color <prop> r g b [a] | vector <prop> x y z w | texture <prop> <asset>
//     keyword <KEYWORD> | queue <n>
//   mesh <path>                            an empty Mesh
//   controller <path>                      an empty RuntimeAnimatorController (no states or layers)
//   prefab <path>                          a GameObject asset (the root, named after the file); then:
//     go <child/path> [key=value...]       a child object (parents are created as needed). "." is the root.
//                                          keys: pos=x,y,z  rot=x,y,z (euler degrees)  scale=x,y,z  active=0|1
//                                          layer=<n>  tag=<tag>
//     set <child/path> [key=value...]      the same keys on an existing object (e.g. "set . layer=8")
//     comp <child/path> <Type> [member=value...]   adds a component; <Type> is a type name (full or short) from any
//                                          loaded assembly. Members are fields or properties; values: numbers, true/false,
//                                          enum names, x,y,z vectors, r,g,b,a colours, text; "@name" an asset of this
//                                          bundle (material, sprite, texture, mesh, prefab); "&child/path" an object of
//                                          this prefab (GameObject, Transform or its component of the member's type);
//                                          arrays/lists: items separated by ';' (e.g. materials=@a;@b).
// Asset paths are matched case-insensitively by full path or by file name without extension; GetAllAssetNames gives
// the lower-case paths in file order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        sealed class Entry { public string kind, path; public List<string[]> lines = new List<string[]>(); public Object main; public List<Object> subs = new List<Object>(); public bool built; }
        readonly List<Entry> entries = new List<Entry>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            var b = new AssetBundle { name = System.IO.Path.GetFileName(path) };
            Entry cur = null; int ln = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                ln++;
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var tok = Split(line);
                if (char.IsWhiteSpace(raw[0])) { if (cur == null) Debug.LogError($"{path}:{ln}: indented line outside an asset"); else cur.lines.Add(tok); continue; }
                switch (tok[0].ToLowerInvariant())
                {
                    case "bundle": if (tok.Length > 1) b.name = tok[1]; break;
                    case "texture": case "sprite": case "material": case "mesh": case "controller": case "prefab":
                        if (tok.Length < 2) { Debug.LogError($"{path}:{ln}: asset without a path"); break; }
                        cur = new Entry { kind = tok[0].ToLowerInvariant(), path = tok[1] }; cur.lines.Add(tok); b.entries.Add(cur); break;
                    default: Debug.LogError($"{path}:{ln}: unknown asset kind '{tok[0]}'"); break;
                }
            }
            return b;
        }

        static string[] Split(string line)
        {
            var l = new List<string>(); int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                if (line[i] == '"') { int j = line.IndexOf('"', i + 1); if (j < 0) j = line.Length; l.Add(line.Substring(i + 1, j - i - 1)); i = j + 1; continue; }
                int k = i; while (k < line.Length && !char.IsWhiteSpace(line[k])) k++;
                var t = line.Substring(i, k - i);
                int q = t.IndexOf("=\"", StringComparison.Ordinal);
                if (q >= 0) { int j = line.IndexOf('"', i + q + 2); if (j < 0) j = line.Length; l.Add(t.Substring(0, q + 1) + line.Substring(i + q + 2, j - i - q - 2)); k = Math.Min(line.Length, j + 1); }
                else l.Add(t);
                i = k;
            }
            return l.ToArray();
        }

        static string ShortName(string p) { var f = p.Replace('\\', '/'); f = f.Substring(f.LastIndexOf('/') + 1); int d = f.LastIndexOf('.'); return d > 0 ? f.Substring(0, d) : f; }
        Entry FindEntry(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var e in entries) if (string.Equals(e.path, name, StringComparison.OrdinalIgnoreCase)) return e;
            foreach (var e in entries) if (string.Equals(ShortName(e.path), name, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        public string[] GetAllAssetNames() { var r = new string[entries.Count]; for (int i = 0; i < r.Length; i++) r[i] = entries[i].path.ToLowerInvariant(); return r; }
        public bool Contains(string name) => FindEntry(name) != null;

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type)
        {
            var e = FindEntry(name); if (e == null) return null;
            Build(e);
            if (type.IsInstanceOfType(e.main)) return e.main;
            foreach (var s in e.subs) if (type.IsInstanceOfType(s)) return s;
            return null;
        }
        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object
        {
            var l = new List<T>(); var e = FindEntry(name);
            if (e != null) { Build(e); if (e.main is T m) l.Add(m); foreach (var s in e.subs) if (s is T t) l.Add(t); }
            return l.ToArray();
        }
        public Object[] LoadAssetWithSubAssets(string name) => LoadAssetWithSubAssets<Object>(name);
        public T[] LoadAllAssets<T>() where T : Object { var l = new List<T>(); foreach (var e in entries) l.AddRange(LoadAssetWithSubAssets<T>(e.path)); return l.ToArray(); }
        public Object[] LoadAllAssets() => LoadAllAssets<Object>();

        // --- building assets ----------------------------------------------------------------------------------------
        void Build(Entry e)
        {
            if (e.built) return;
            e.built = true;
            using (World.AssetScope())
            {
                string nm = ShortName(e.path); var h = e.lines[0];
                switch (e.kind)
                {
                    case "texture": e.main = new Texture2D(IntAt(h, 2, 4), IntAt(h, 3, 4)) { name = nm }; break;
                    case "sprite":
                        var tex = new Texture2D(IntAt(h, 2, 4), IntAt(h, 3, 4)) { name = nm };
                        e.main = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)); e.main.name = nm; e.subs.Add(tex); break;
                    case "mesh": e.main = new Mesh { name = nm }; break;
                    case "controller": e.main = new RuntimeAnimatorController { name = nm }; break;
                    case "material": e.main = BuildMaterial(e, nm); break;
                    case "prefab": e.main = BuildPrefab(e, nm); break;
                }
            }
        }
        static int IntAt(string[] t, int i, int def) => t.Length > i && int.TryParse(t[i], out int v) ? v : def;
        static float F(string s) => float.Parse(s, Inv);

        Material BuildMaterial(Entry e, string nm)
        {
            var h = e.lines[0];
            var m = new Material(Shader.Find(h.Length > 2 ? h[2] : "Standard")) { name = nm };
            for (int i = 1; i < e.lines.Count; i++)
            {
                var t = e.lines[i];
                try
                {
                    switch (t[0].ToLowerInvariant())
                    {
                        case "float": m.SetFloat(t[1], F(t[2])); break;
                        case "int": m.SetInt(t[1], int.Parse(t[2], Inv)); break;
                        case "color": m.SetColor(t[1], new Color(F(t[2]), F(t[3]), F(t[4]), t.Length > 5 ? F(t[5]) : 1f)); break;
                        case "vector": m.SetVector(t[1], new Vector4(F(t[2]), F(t[3]), F(t[4]), F(t[5]))); break;
                        case "texture": m.SetTexture(t[1], (Texture)LoadAsset(t[2].TrimStart('@'), typeof(Texture))); break;
                        case "keyword": m.EnableKeyword(t[1]); break;
                        case "queue": m.renderQueue = int.Parse(t[1], Inv); break;
                        default: Debug.LogWarning($"Bundle material {nm}: unknown line '{string.Join(" ", t)}'"); break;
                    }
                }
                catch (Exception ex) { Debug.LogError($"Bundle material {nm}: bad line '{string.Join(" ", t)}': {ex.Message}"); }
            }
            return m;
        }

        GameObject BuildPrefab(Entry e, string nm)
        {
            var root = new GameObject(nm);
            var pending = new List<(Component c, string member, string value)>();
            for (int i = 1; i < e.lines.Count; i++)
            {
                var t = e.lines[i];
                try
                {
                    switch (t[0].ToLowerInvariant())
                    {
                        case "go": case "set":
                            var g = Path(root, t[1], true);
                            for (int k = 2; k < t.Length; k++) ApplyGo(g, t[k]);
                            break;
                        case "comp":
                            var target = Path(root, t[1], true);
                            var type = FindType(t[2]);
                            if (type == null) { Debug.LogError($"Bundle prefab {nm}: unknown component type {t[2]}"); break; }
                            var c = type == typeof(Transform) ? target.transform : target.AddComponent(type);
                            for (int k = 3; k < t.Length; k++) { int q = t[k].IndexOf('='); if (q > 0) pending.Add((c, t[k].Substring(0, q), t[k].Substring(q + 1))); }
                            break;
                        default: Debug.LogWarning($"Bundle prefab {nm}: unknown line '{string.Join(" ", t)}'"); break;
                    }
                }
                catch (Exception ex) { Debug.LogError($"Bundle prefab {nm}: bad line '{string.Join(" ", t)}': {ex.Message}"); }
            }
            // Members are set once the whole hierarchy exists, so "&path" references can point anywhere in it.
            foreach (var (c, member, value) in pending)
            {
                try { SetMember(c, member, value, root); }
                catch (Exception ex) { Debug.LogError($"Bundle prefab {nm}: cannot set {c.GetType().Name}.{member}={value}: {ex.Message}"); }
            }
            return root;
        }

        static GameObject Path(GameObject root, string path, bool create)
        {
            if (path == "." || path == "" || path == "/") return root;
            var cur = root.transform;
            foreach (var part in path.Split('/'))
            {
                var next = cur.Find(part);
                if (next == null) { if (!create) return null; var g = new GameObject(part); g.transform.SetParent(cur, false); next = g.transform; }
                cur = next;
            }
            return cur.gameObject;
        }

        static void ApplyGo(GameObject g, string kv)
        {
            int q = kv.IndexOf('='); if (q < 0) return;
            string k = kv.Substring(0, q).ToLowerInvariant(), v = kv.Substring(q + 1);
            switch (k)
            {
                case "pos": g.transform.localPosition = Vec(v); break;
                case "rot": g.transform.localEulerAngles = Vec(v); break;
                case "scale": g.transform.localScale = Vec(v); break;
                case "active": g.SetActive(v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)); break;
                case "layer": g.layer = int.Parse(v, Inv); break;
                case "tag": g.tag = v; break;
                case "name": g.name = v; break;
            }
        }
        static Vector3 Vec(string v) { var p = v.Split(','); return new Vector3(F(p[0]), p.Length > 1 ? F(p[1]) : 0, p.Length > 2 ? F(p[2]) : 0); }

        internal static Type FindType(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(name, false, false);
                if (t != null && typeof(Component).IsAssignableFrom(t)) return t;
            }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] ts; try { ts = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { ts = ex.Types; }
                foreach (var t in ts) if (t != null && t.Name == name && typeof(Component).IsAssignableFrom(t)) return t;
            }
            return null;
        }

        void SetMember(Component c, string member, string value, GameObject root)
        {
            const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(member, bf | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(c, Parse(f.FieldType, value, root)); return; }
                var p = t.GetProperty(member, bf | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) { p.SetValue(c, Parse(p.PropertyType, value, root)); return; }
            }
            throw new MissingMemberException(c.GetType().Name, member);
        }

        object Parse(Type t, string v, GameObject root)
        {
            if (t.IsArray)
            {
                var et = t.GetElementType(); var parts = v.Length == 0 ? new string[0] : v.Split(';');
                var a = Array.CreateInstance(et, parts.Length);
                for (int i = 0; i < parts.Length; i++) a.SetValue(Parse(et, parts[i], root), i);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0]; var l = (IList)Activator.CreateInstance(t);
                if (v.Length > 0) foreach (var p in v.Split(';')) l.Add(Parse(et, p, root));
                return l;
            }
            if (v.StartsWith("@")) return LoadAsset(v.Substring(1), typeof(Object).IsAssignableFrom(t) ? t : typeof(Object));
            if (v.StartsWith("&"))
            {
                var g = Path(root, v.Substring(1), false);
                if (g == null) return null;
                if (t == typeof(GameObject) || t == typeof(Object)) return g;
                if (t == typeof(Transform)) return g.transform;
                return g.GetComponent(t);
            }
            if (t == typeof(string)) return v;
            if (t == typeof(bool)) return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (t.IsEnum) return Enum.Parse(t, v, true);
            if (t == typeof(float)) return F(v);
            if (t == typeof(int)) return int.Parse(v, Inv);
            if (t == typeof(uint)) return uint.Parse(v, Inv);
            if (t == typeof(double)) return double.Parse(v, Inv);
            if (t == typeof(Vector3)) return Vec(v);
            if (t == typeof(Vector2)) { var q = Vec(v); return new Vector2(q.x, q.y); }
            if (t == typeof(Quaternion)) return Quaternion.Euler(Vec(v));
            if (t == typeof(Color)) { var p = v.Split(','); return new Color(F(p[0]), F(p[1]), F(p[2]), p.Length > 3 ? F(p[3]) : 1f); }
            if (t == typeof(LayerMask)) return (LayerMask)int.Parse(v, Inv);
            if (t == typeof(ParticleSystem.MinMaxCurve)) return new ParticleSystem.MinMaxCurve(F(v));
            return Convert.ChangeType(v, t, Inv);
        }
    }
}
