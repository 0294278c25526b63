// Stand-in for the Unity engine's AssetBundle: LoadFromFile reads a plain text bundle (null when the file is missing).
//
// Bundle text format (one statement per line; blank lines and lines starting with '#' are ignored; tokens split on
// spaces, a token may be "double quoted"). An asset starts with an unindented line; its indented lines follow it:
//   sprite <path> [w h]                    a Sprite over its own Texture2D (blank pixels), default 4x4; the texture is
//                                          a sub-asset, so LoadAsset<Texture2D>(same path) gives it
//   material <path> [shader]               a Material (default shader "Standard"); then property lines:
//     float <prop> <v> | color <prop> r g b [a]
//   mesh <path>                            an empty Mesh
//   controller <path>                      an empty RuntimeAnimatorController (no states or layers)
//   prefab <path>                          a GameObject asset (the root, named after the file); then:
//     go <child/path> [pos=x,y,z]          a child object (parents are created as needed), at a local position
//     comp <child/path> <Type> [member=value...]   adds a component ("." is the root); <Type> is a short type name
//                                          from any loaded assembly. Members are fields or properties; values: numbers,
//                                          true/false, x,y,z vectors; "@name" an asset of this bundle (material, mesh,
//                                          controller); "&child/path" the Transform of an object of this prefab;
//                                          arrays: items separated by ';' (e.g. bones=&root).
// Asset paths are matched case-insensitively by full path or by file name without extension; GetAllAssetNames gives
// the lower-case paths in file order.
using System;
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
                    case "sprite": case "material": case "mesh": case "controller": case "prefab":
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
                l.Add(line.Substring(i, k - i));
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

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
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
                        case "color": m.SetColor(t[1], new Color(F(t[2]), F(t[3]), F(t[4]), t.Length > 5 ? F(t[5]) : 1f)); break;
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
                        case "go":
                            var g = Path(root, t[1], true);
                            for (int k = 2; k < t.Length; k++) ApplyGo(g, t[k]);
                            break;
                        case "comp":
                            var target = Path(root, t[1], true);
                            var type = FindType(t[2]);
                            if (type == null) { Debug.LogError($"Bundle prefab {nm}: unknown component type {t[2]}"); break; }
                            var c = target.AddComponent(type);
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
            if (path == ".") return root;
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
            if (k == "pos") g.transform.localPosition = Vec(v);
        }
        static Vector3 Vec(string v) { var p = v.Split(','); return new Vector3(F(p[0]), F(p[1]), F(p[2])); }

        internal static Type FindType(string name)
        {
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
                var et = t.GetElementType(); var parts = v.Split(';');
                var a = Array.CreateInstance(et, parts.Length);
                for (int i = 0; i < parts.Length; i++) a.SetValue(Parse(et, parts[i], root), i);
                return a;
            }
            if (v.StartsWith("@")) return LoadAsset(v.Substring(1), t);
            if (v.StartsWith("&")) return Path(root, v.Substring(1), false)?.transform;
            if (t == typeof(bool)) return v.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(int)) return int.Parse(v, Inv);
            if (t == typeof(Vector3)) return Vec(v);
            throw new NotSupportedException("bundle values of type " + t.Name + " are not read");
        }
    }
}
