// Stand-in for MonoMod.Cil (the IL-hook library's editing API): ILContext holds a method body as
// Mono.Cecil instructions, ILCursor searches and edits it, EmitDelegate calls a stored delegate.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After, AfterLabel }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }
        public Collection<Instruction> Instrs => Method.Body.Instructions;
        public ModuleDefinition Module => Method.Module;
        // Cecil references made by Emit from reflection members, mapped back to those members.
        internal readonly Dictionary<MemberReference, MemberInfo> Imported = new Dictionary<MemberReference, MemberInfo>();

        public ILContext(MethodDefinition method) { Method = method; }

        internal object Import(object operand)
        {
            MemberReference r;
            switch (operand)
            {
                case MethodBase m: r = Module.ImportReference(m); break;
                case FieldInfo f: r = Module.ImportReference(f); break;
                case Type t: r = Module.ImportReference(t); break;
                default: return operand;
            }
            Imported[r] = (MemberInfo)operand;
            return r;
        }
    }

    public class ILCursor
    {
        int index;
        bool skipNext;          // after a Before/AfterLabel match the next search starts past it
        Instruction labelsFrom; // AfterLabel: branches into this instruction move to the next emitted one

        public ILCursor(ILContext context) { Context = context; }

        public ILContext Context { get; }
        public Collection<Instruction> Instrs => Context.Instrs;
        public int Index
        {
            get => index;
            set { index = Math.Max(0, Math.Min(value, Instrs.Count)); skipNext = false; labelsFrom = null; }
        }
        public Instruction Next => index < Instrs.Count ? Instrs[index] : null;

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var ins = Instrs;
            for (int i = index + (skipNext ? 1 : 0); i + predicates.Length <= ins.Count; i++)
            {
                int j = 0;
                while (j < predicates.Length && predicates[j](ins[i + j])) j++;
                if (j < predicates.Length) continue;
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                skipNext = moveType != MoveType.After;
                if (moveType == MoveType.AfterLabel) labelsFrom = Next;
                return true;
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));

        public ILCursor Emit(OpCode opcode, object operand)
        {
            var i = Instruction.Create(OpCodes.Nop);
            i.OpCode = opcode;
            i.Operand = Context.Import(operand);
            return Insert(i);
        }

        // Pushes the stored delegate's id and calls the invoker that matches its signature; the
        // invoker takes the stack values as the delegate's arguments.
        public ILCursor EmitDelegate<TDelegate>(TDelegate cb) where TDelegate : Delegate
        {
            var invoke = cb.GetType().GetMethod("Invoke");
            var types = new List<Type>();
            foreach (var p in invoke.GetParameters())
            {
                if (p.ParameterType.IsByRef) throw new NotSupportedException("EmitDelegate: by-ref parameters are not supported");
                types.Add(p.ParameterType);
            }
            bool isVoid = invoke.ReturnType == typeof(void);
            if (!isVoid) types.Add(invoke.ReturnType);
            // Only the invokers declared in ILDelegates can be found, and there that is F2 alone,
            // so only delegates with two parameters and a return value work here; any other
            // signature throws NotSupportedException, while MonoMod's EmitDelegate accepts Action
            // and other Func shapes.
            var m = typeof(ILDelegates).GetMethod((isVoid ? "A" : "F") + (types.Count - (isVoid ? 0 : 1)))
                ?? throw new NotSupportedException("EmitDelegate: no invoker for this signature");
            if (types.Count > 0) m = m.MakeGenericMethod(types.ToArray());
            Emit(OpCodes.Ldc_I4, ILDelegates.Store(cb));
            return Emit(OpCodes.Call, m);
        }

        ILCursor Insert(Instruction instr)
        {
            Instrs.Insert(index, instr);
            if (labelsFrom != null)
                foreach (var i in Instrs)
                {
                    if (i.Operand == labelsFrom) i.Operand = instr;
                    else if (i.Operand is Instruction[] targets)
                        for (int k = 0; k < targets.Length; k++) if (targets[k] == labelsFrom) targets[k] = instr;
                }
            int next = index + 1;
            Index = next;
            return this;
        }
    }

    // Delegates stored by EmitDelegate; the patched method calls them through these invokers.
    public static class ILDelegates
    {
        static readonly List<Delegate> all = new List<Delegate>();

        internal static int Store(Delegate d) { lock (all) { all.Add(d); return all.Count - 1; } }

        static Delegate Get(int id) { lock (all) return all[id]; }

        static object Call(int id, params object[] args)
        {
            try { return Get(id).DynamicInvoke(args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public static R F2<T1, T2, R>(T1 a, T2 b, int id) => Get(id) is Func<T1, T2, R> f ? f(a, b) : (R)Call(id, a, b);
    }

    /// <summary>
    /// This stub has only two matchers, MatchLdfld and MatchCall, while MonoMod offers matchers for
    /// most opcodes.
    /// </summary>
    public static class ILPatternMatchingExt
    {
        static bool Is(TypeReference t, Type type) => t != null && t.FullName == type.FullName?.Replace('+', '/');

        public static bool MatchLdfld<T>(this Instruction i, string name) =>
            i.OpCode == OpCodes.Ldfld && i.Operand is FieldReference f && f.Name == name && Is(f.DeclaringType, typeof(T));

        public static bool MatchCall(this Instruction i, Type type, string name) =>
            i.OpCode == OpCodes.Call && i.Operand is MethodReference m && m.Name == name && Is(m.DeclaringType, type);
    }
}
