// Stand-in for MonoMod's IL hooks: the game stand-in's `IL.*` events call ILHook.Apply, which reads the
// target method with Mono.Cecil, runs the manipulators on it and (net10.0) installs the result with
// Lib.Harmony as a transpiler. On netstandard2.1 (the game's own runtime, not run here) the
// manipulators only run on the Cecil body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Mono.Cecil;
using Mono.Cecil.Cil;
#if NET
using HarmonyLib;
using SRE = System.Reflection.Emit;
#endif

namespace MonoMod.Cil
{
    public static class ILHook
    {
        static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> hooks = new Dictionary<MethodBase, List<ILContext.Manipulator>>();

        public static void Apply(MethodBase target, ILContext.Manipulator manipulator)
        {
            if (target == null || manipulator == null) throw new ArgumentNullException(target == null ? nameof(target) : nameof(manipulator));
            lock (hooks)
            {
                if (!hooks.TryGetValue(target, out var list)) hooks[target] = list = new List<ILContext.Manipulator>();
                list.Add(manipulator);
                try { Install(target, list); }
                catch
                {
                    list.Remove(manipulator);
                    try { Install(target, list); } catch { }
                    throw;
                }
            }
        }

        public static void Remove(MethodBase target, ILContext.Manipulator manipulator)
        {
            lock (hooks)
                if (hooks.TryGetValue(target, out var list) && list.Remove(manipulator)) Install(target, list);
        }

        // A fresh Cecil body of the target each time, read from its assembly file.
        internal static ILContext Read(MethodBase target)
        {
            string path = target.Module.Assembly.Location;
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("ILHook: " + target + " has no assembly file");
            var asm = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)));
            var module = asm.Modules.FirstOrDefault(m => m.Name == target.Module.ScopeName) ?? asm.MainModule;
            var method = module.LookupToken(target.MetadataToken) as MethodDefinition;
            if (method == null || !method.HasBody) throw new InvalidOperationException("ILHook: no IL body for " + target);
            return new ILContext(method);
        }

#if !NET
        static void Install(MethodBase target, List<ILContext.Manipulator> list)
        {
            if (list.Count == 0) return;
            var il = Read(target);
            foreach (var m in list) m(il);
        }
#else
        static readonly Harmony harmony = new Harmony("MonoMod.Cil.ILHook");
        static readonly HashSet<MethodBase> installed = new HashSet<MethodBase>();
        static Exception failure;

        static void Install(MethodBase target, List<ILContext.Manipulator> list)
        {
            if (installed.Remove(target)) harmony.Unpatch(target, HarmonyPatchType.Transpiler, harmony.Id);
            if (list.Count == 0) return;
            failure = null;
            try { harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpile), BindingFlags.NonPublic | BindingFlags.Static))); }
            catch (Exception) when (failure != null)
            {
                try { harmony.Unpatch(target, HarmonyPatchType.Transpiler, harmony.Id); } catch { }
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            installed.Add(target);
        }

        static readonly Dictionary<short, SRE.OpCode> opsByValue = new Dictionary<short, SRE.OpCode>();
        static readonly Dictionary<string, SRE.OpCode> opsByName = new Dictionary<string, SRE.OpCode>();

        static ILHook()
        {
            foreach (var f in typeof(SRE.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var op = (SRE.OpCode)f.GetValue(null);
                opsByValue[op.Value] = op;
                opsByName[op.Name] = op;
            }
        }

        // Short branches become long ones, since emitted code may push targets out of short range.
        static SRE.OpCode Map(OpCode op)
        {
            var o = opsByValue[op.Value];
            return o.OperandType == SRE.OperandType.ShortInlineBrTarget ? opsByName[o.Name.Substring(0, o.Name.Length - 2)] : o;
        }

        // Harmony hands over the original instructions one per IL instruction, the same list Cecil
        // reads. Unchanged ones are reused (locals, operands and exception blocks as Harmony has them);
        // new or changed ones are converted; all branches get fresh labels.
        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, SRE.ILGenerator generator, MethodBase original)
        {
            try
            {
                var orig = instructions.ToList();
                var il = Read(original);
                var cecil = il.Instrs.ToArray();
                if (cecil.Length != orig.Count)
                    throw new InvalidOperationException($"ILHook: {original} has {orig.Count} instructions for Harmony but {cecil.Length} for Cecil");
                var reuse = new Dictionary<Instruction, (CodeInstruction ci, OpCode op, object operand)>();
                var locals = new Dictionary<int, SRE.LocalBuilder>();
                for (int k = 0; k < cecil.Length; k++)
                {
                    reuse[cecil[k]] = (orig[k], cecil[k].OpCode, cecil[k].Operand);
                    if (orig[k].operand is SRE.LocalBuilder lb) locals[lb.LocalIndex] = lb;
                }
                List<ILContext.Manipulator> list;
                lock (hooks) list = hooks.TryGetValue(original, out var l) ? l.ToList() : new List<ILContext.Manipulator>();
                foreach (var m in list) m(il);

                var labels = new Dictionary<Instruction, SRE.Label>();
                SRE.Label L(Instruction t)
                {
                    if (!labels.TryGetValue(t, out var lab)) labels[t] = lab = generator.DefineLabel();
                    return lab;
                }
                var newLocals = new Dictionary<VariableDefinition, SRE.LocalBuilder>();
                var result = new List<CodeInstruction>();
                var byCecil = new Dictionary<Instruction, CodeInstruction>();
                foreach (var i in il.Instrs)
                {
                    bool reused = reuse.TryGetValue(i, out var o);
                    var ci = reused ? o.ci : new CodeInstruction(SRE.OpCodes.Nop);
                    ci.labels.Clear();
                    if (i.Operand is Instruction t) { ci.opcode = Map(i.OpCode); ci.operand = L(t); }
                    else if (i.Operand is Instruction[] ts) { ci.opcode = Map(i.OpCode); ci.operand = ts.Select(L).ToArray(); }
                    else if (!reused || i.OpCode != o.op || !ReferenceEquals(i.Operand, o.operand))
                    {
                        var op = Map(i.OpCode);
                        object operand = i.Operand;
                        switch (i.Operand)
                        {
                            case VariableDefinition v:
                                if (locals.TryGetValue(v.Index, out var lb)) operand = lb;
                                else if (v.Index <= 3 && (op.Name.StartsWith("ldloc") || op.Name.StartsWith("stloc")) && !op.Name.StartsWith("ldloca"))
                                { op = opsByName[op.Name.Substring(0, 5) + "." + v.Index]; operand = null; }
                                else
                                {
                                    if (!newLocals.TryGetValue(v, out lb)) newLocals[v] = lb = generator.DeclareLocal((Type)Resolve(il, original, v.VariableType));
                                    operand = lb;
                                }
                                break;
                            case ParameterDefinition p:
                                operand = op.OperandType == SRE.OperandType.ShortInlineVar ? (object)(byte)p.Sequence : (short)p.Sequence;
                                break;
                            case MemberReference r:
                                operand = Resolve(il, original, r);
                                break;
                            case CallSite _:
                                throw new NotSupportedException("ILHook: calli is not supported");
                        }
                        ci.opcode = op;
                        ci.operand = operand;
                    }
                    result.Add(ci);
                    byCecil[i] = ci;
                }
                foreach (var kv in labels) byCecil[kv.Key].labels.Add(kv.Value);
                return result;
            }
            catch (Exception e) { failure = e; throw; }
        }

        static MemberInfo Resolve(ILContext il, MethodBase original, MemberReference r)
        {
            if (il.Imported.TryGetValue(r, out var m)) return m;
            var declaring = original.DeclaringType;
            return original.Module.ResolveMember(r.MetadataToken.ToInt32(),
                declaring != null && declaring.IsGenericType ? declaring.GetGenericArguments() : null,
                original.IsGenericMethod ? original.GetGenericArguments() : null);
        }
#endif
    }
}
