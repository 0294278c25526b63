// Stand-in for the BepInEx loader: plug-in attributes, BaseUnityPlugin, PluginInfo, Paths and the
// Chainloader that finds plug-in classes in assemblies, orders them by dependency and creates them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;

        internal static PluginInfo Of(Type type, string location) => type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta
            ? new PluginInfo { Metadata = meta, Location = location, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray() }
            : null;
    }

    // Folders of the BepInEx install; the host sets them before loading.
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; set; } = Path.Combine(BepInExRootPath, "plugins");
    }

    /// <summary>
    /// Unlike BepInEx's BaseUnityPlugin, which also gives each plug-in a Config file under the
    /// config folder, this stub sets up only Info and Logger.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = Bootstrap.Chainloader.creating;
            if (info == null || info.Metadata.GUID != GetType().GetCustomAttribute<BepInPlugin>()?.GUID)
                info = PluginInfo.Of(GetType(), GetType().Assembly.Location)
                    ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(info.Metadata.Name);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        internal static PluginInfo creating;
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        // Host entry: loads the plug-in classes of these assemblies; each plug-in comes after the
        // plug-ins it depends on. A missing hard dependency skips the plug-in. Returns the loaded ones.
        public static List<PluginInfo> LoadPlugins(IEnumerable<string> assemblyPaths)
        {
            // This stub loads only the assembly paths it is given and checks no BepInProcess or
            // BepInIncompatibility attributes, while the BepInEx Chainloader finds assemblies
            // itself in the plugins folder and honours both attributes.
            var found = new Dictionary<string, (PluginInfo info, Type type)>();
            foreach (var path in assemblyPaths)
            {
                Assembly asm;
                Type[] types;
                try
                {
                    asm = Load(Path.GetFullPath(path));
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                }
                catch (Exception e) { log.LogError($"Could not load {path}: {e.Message}"); continue; }
                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var info = PluginInfo.Of(t, Path.GetFullPath(path));
                    if (info == null) continue;
                    // Here a later plug-in whose GUID was already found or loaded is skipped,
                    // whatever its version; BepInEx instead keeps the highest version among
                    // plug-ins sharing a GUID.
                    if (found.ContainsKey(info.Metadata.GUID) || PluginInfos.ContainsKey(info.Metadata.GUID))
                        log.LogWarning($"Skipping [{info}]: a plug-in with GUID {info.Metadata.GUID} is already loaded");
                    else found[info.Metadata.GUID] = (info, t);
                }
            }

            var order = new List<string>();
            var state = new Dictionary<string, int>(); // 1 visiting, 2 done, 3 skipped
            bool Visit(string guid)
            {
                if (PluginInfos.ContainsKey(guid)) return true;
                if (!found.TryGetValue(guid, out var p)) return false;
                state.TryGetValue(guid, out int s);
                if (s != 0) return s == 2;
                state[guid] = 1;
                foreach (var d in p.info.Dependencies)
                {
                    bool hard = (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                    if (Visit(d.DependencyGUID) || !hard) continue;
                    log.LogError($"Could not load [{p.info}] because its dependency {d.DependencyGUID} is missing or failed");
                    state[guid] = 3;
                    return false;
                }
                state[guid] = 2;
                order.Add(guid);
                return true;
            }
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal).ToList()) Visit(guid);

            var loaded = new List<PluginInfo>();
            foreach (var guid in order)
            {
                var (info, type) = found[guid];
                bool hardMissing = info.Dependencies.Any(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (hardMissing) { log.LogError($"Could not load [{info}] because a dependency failed to load"); continue; }
                log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    creating = info;
                    // Each plug-in gets its own GameObject here, while BepInEx adds every plug-in
                    // component to one shared manager object.
                    var go = new GameObject(info.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.AddComponent(type);
                    if (info.Instance == null) throw new InvalidOperationException("the plug-in was not created");
                    Plugins.Add(info.Instance);
                    loaded.Add(info);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    log.LogError($"Error loading [{info}]: {(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e)}");
                }
                finally { creating = null; }
            }
            return loaded;
        }

        static Assembly Load(string path)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (!a.IsDynamic && string.Equals(a.Location, path, StringComparison.OrdinalIgnoreCase)) return a;
            var name = AssemblyName.GetAssemblyName(path);
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (AssemblyName.ReferenceMatchesDefinition(a.GetName(), name) && a.GetName().Version == name.Version) return a;
            return Assembly.LoadFrom(path);
        }
    }
}
