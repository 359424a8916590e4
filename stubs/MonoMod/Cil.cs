// Stand-in for MonoMod (IL cursor), used only to build and run this repo here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public enum MoveType { Before, AfterLabel, After }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public MethodDefinition Method { get; }
        public Mono.Cecil.Cil.MethodBody Body => Method.Body;
        public ModuleDefinition Module => Method.Module;
        internal readonly Dictionary<MemberReference, MemberInfo> Imported = new Dictionary<MemberReference, MemberInfo>(ReferenceEqualityComparer.Instance);
        internal readonly List<ILLabel> Labels = new List<ILLabel>();
        internal readonly VariableDefinition[] OriginalVariables;

        internal ILContext(MethodDefinition method) { Method = method; OriginalVariables = method.Body.Variables.ToArray(); }

        internal MemberReference Import(MemberInfo member)
        {
            MemberReference reference = member switch
            {
                MethodBase m => Module.ImportReference(m),
                FieldInfo f => Module.ImportReference(f),
                Type t => Module.ImportReference(t),
                _ => throw new ArgumentException("Unsupported member " + member)
            };
            Imported[reference] = member;
            return reference;
        }

        internal void Retarget(Instruction from, Instruction to, Instruction except)
        {
            foreach (var instr in Body.Instructions)
            {
                if (instr == except) continue;
                if (instr.Operand == from) instr.Operand = to;
                else if (instr.Operand is Instruction[] targets) for (int i = 0; i < targets.Length; i++) if (targets[i] == from) targets[i] = to;
            }
            foreach (var h in Body.ExceptionHandlers)
            {
                if (h.TryStart == from) h.TryStart = to;
                if (h.TryEnd == from) h.TryEnd = to;
                if (h.HandlerStart == from) h.HandlerStart = to;
                if (h.HandlerEnd == from) h.HandlerEnd = to;
                if (h.FilterStart == from) h.FilterStart = to;
            }
            foreach (var label in Labels) if (label.Target == from) label.Target = to;
        }

        internal void Seal()
        {
            // Any method with exception handlers is rejected here, whereas MonoMod's IL hooks can
            // rewrite methods that contain try, catch and finally blocks.
            if (Body.HasExceptionHandlers) throw new NotSupportedException("IL hooks on methods with exception handlers are not supported by this stand-in: " + Method.FullName);
            foreach (var instr in Body.Instructions)
                if (instr.Operand is ILLabel label) instr.Operand = label.Target ?? throw new InvalidOperationException("Branch to an unmarked label in " + Method.FullName);
        }
    }

    public class ILLabel
    {
        internal Instruction Target;
        internal ILLabel() { }
    }

    public class ILCursor
    {
        readonly ILContext context;
        readonly List<ILLabel> marks = new List<ILLabel>();
        Instruction afterLabel;
        int index, matched = -1;

        public ILCursor(ILContext il) { context = il; }

        Mono.Collections.Generic.Collection<Instruction> Instrs => context.Body.Instructions;

        public int Index
        {
            get => index;
            set
            {
                if (value < 0 || value > Instrs.Count) throw new ArgumentOutOfRangeException(nameof(value));
                index = value; afterLabel = null; marks.Clear(); matched = -1;
            }
        }

        public Instruction Next => index < Instrs.Count ? Instrs[index] : null;

        public ILCursor Goto(Instruction instruction, MoveType moveType = MoveType.Before)
        {
            int at = Instrs.IndexOf(instruction);
            if (at < 0) throw new ArgumentException("Instruction is not in " + context.Method.FullName);
            return Goto(at, moveType);
        }

        public ILCursor Goto(int index, MoveType moveType = MoveType.Before)
        {
            Index = moveType == MoveType.After ? index + 1 : index;
            if (moveType == MoveType.AfterLabel) afterLabel = Next;
            return this;
        }

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (int at = index == matched ? index + 1 : index; at + predicates.Length <= Instrs.Count; at++)
            {
                if (!Enumerable.Range(0, predicates.Length).All(k => predicates[k](Instrs[at + k]))) continue;
                Goto(moveType == MoveType.After ? at + predicates.Length - 1 : at, moveType);
                if (moveType != MoveType.After) matched = at;
                return true;
            }
            return false;
        }

        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) =>
            TryGotoNext(moveType, predicates) ? this : throw new KeyNotFoundException("No matching instructions in " + context.Method.FullName);

        ILCursor Insert(OpCode opcode, object operand)
        {
            var instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opcode; instr.Operand = operand;
            Instrs.Insert(index, instr);
            if (afterLabel != null) context.Retarget(afterLabel, instr, instr);
            foreach (var label in marks) label.Target = instr;
            afterLabel = null; marks.Clear(); index++;
            return this;
        }

        /// <summary>
        /// This stub has Emit overloads only for the operand kinds listed below, while MonoMod's
        /// ILCursor also takes operands such as long and double.
        /// </summary>
        public ILCursor Emit(OpCode opcode) => Insert(opcode, null);
        public ILCursor Emit(OpCode opcode, int value) => Insert(opcode, value);
        public ILCursor Emit(OpCode opcode, float value) => Insert(opcode, value);
        public ILCursor Emit(OpCode opcode, string value) => Insert(opcode, value);
        public ILCursor Emit(OpCode opcode, Instruction target) => Insert(opcode, target);
        public ILCursor Emit(OpCode opcode, ILLabel label) => Insert(opcode, label);
        public ILCursor Emit(OpCode opcode, VariableDefinition variable) => Insert(opcode, variable);
        public ILCursor Emit(OpCode opcode, MethodReference method) => Insert(opcode, method);
        public ILCursor Emit(OpCode opcode, FieldReference field) => Insert(opcode, field);
        public ILCursor Emit(OpCode opcode, TypeReference type) => Insert(opcode, type);
        public ILCursor Emit(OpCode opcode, MethodBase method) => Insert(opcode, context.Import(method));
        public ILCursor Emit(OpCode opcode, FieldInfo field) => Insert(opcode, context.Import(field));
        public ILCursor Emit(OpCode opcode, Type type) => Insert(opcode, context.Import(type));

        public int EmitDelegate<T>(T del) where T : Delegate
        {
            var invoke = typeof(T).GetMethod("Invoke");
            var types = invoke.GetParameters().Select(p => p.ParameterType).ToList();
            bool func = invoke.ReturnType != typeof(void);
            // Only delegates with up to six parameters are accepted here, because each one needs a
            // matching A or F helper in DelegateTable; MonoMod's EmitDelegate puts no such limit
            // on a delegate's shape.
            var invoker = typeof(DelegateTable).GetMethod((func ? "F" : "A") + types.Count) ?? throw new NotSupportedException("EmitDelegate supports up to 6 arguments.");
            if (func) types.Add(invoke.ReturnType);
            var shape = func ? Expression.GetFuncType(types.ToArray()) : Expression.GetActionType(types.ToArray());
            int id = DelegateTable.Add(del.GetType() == shape ? del : Delegate.CreateDelegate(shape, del, invoke));
            Emit(OpCodes.Ldc_I4, id);
            Emit(OpCodes.Call, invoker.IsGenericMethodDefinition ? invoker.MakeGenericMethod(types.ToArray()) : invoker);
            return id;
        }

        public ILLabel DefineLabel()
        {
            var label = new ILLabel();
            context.Labels.Add(label);
            return label;
        }

        public ILCursor MarkLabel(ILLabel label)
        {
            label.Target = Next;
            marks.Add(label);
            return this;
        }

        public ILCursor Remove()
        {
            var removed = Next ?? throw new InvalidOperationException("No instruction to remove.");
            Instrs.RemoveAt(index);
            context.Retarget(removed, Next, null);
            if (afterLabel == removed) afterLabel = Next;
            return this;
        }
    }

    static class DelegateTable
    {
        static readonly object gate = new object();
        static Delegate[] items = new Delegate[64];
        static int count;

        internal static int Add(Delegate del)
        {
            lock (gate)
            {
                var table = items;
                if (count == table.Length) Array.Resize(ref table, count * 2);
                table[count] = del;
                Volatile.Write(ref items, table);
                return count++;
            }
        }

        internal static Delegate Get(int id) => Volatile.Read(ref items)[id];
        public static void A0(int id) => ((Action)Get(id))();
        public static void A1<T1>(T1 a, int id) => ((Action<T1>)Get(id))(a);
        public static void A2<T1, T2>(T1 a, T2 b, int id) => ((Action<T1, T2>)Get(id))(a, b);
        public static void A3<T1, T2, T3>(T1 a, T2 b, T3 c, int id) => ((Action<T1, T2, T3>)Get(id))(a, b, c);
        public static void A4<T1, T2, T3, T4>(T1 a, T2 b, T3 c, T4 d, int id) => ((Action<T1, T2, T3, T4>)Get(id))(a, b, c, d);
        public static void A5<T1, T2, T3, T4, T5>(T1 a, T2 b, T3 c, T4 d, T5 e, int id) => ((Action<T1, T2, T3, T4, T5>)Get(id))(a, b, c, d, e);
        public static void A6<T1, T2, T3, T4, T5, T6>(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f, int id) => ((Action<T1, T2, T3, T4, T5, T6>)Get(id))(a, b, c, d, e, f);
        public static R F0<R>(int id) => ((Func<R>)Get(id))();
        public static R F1<T1, R>(T1 a, int id) => ((Func<T1, R>)Get(id))(a);
        public static R F2<T1, T2, R>(T1 a, T2 b, int id) => ((Func<T1, T2, R>)Get(id))(a, b);
        public static R F3<T1, T2, T3, R>(T1 a, T2 b, T3 c, int id) => ((Func<T1, T2, T3, R>)Get(id))(a, b, c);
        public static R F4<T1, T2, T3, T4, R>(T1 a, T2 b, T3 c, T4 d, int id) => ((Func<T1, T2, T3, T4, R>)Get(id))(a, b, c, d);
        public static R F5<T1, T2, T3, T4, T5, R>(T1 a, T2 b, T3 c, T4 d, T5 e, int id) => ((Func<T1, T2, T3, T4, T5, R>)Get(id))(a, b, c, d, e);
        public static R F6<T1, T2, T3, T4, T5, T6, R>(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f, int id) => ((Func<T1, T2, T3, T4, T5, T6, R>)Get(id))(a, b, c, d, e, f);
    }
}
