// Stand-in for MonoMod (hook endpoints and patching engine), used only to build and run this repo here.
// Hook targets must be [MethodImpl(MethodImplOptions.NoInlining)]: a body the JIT inlined into a caller stays unpatched there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using SRE = System.Reflection.Emit;
using Code = Mono.Cecil.Cil.Code;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hook) => HookEngine.Add(method, hook ?? throw new ArgumentNullException(nameof(hook)));
        public static void Remove(MethodBase method, Delegate hook) => HookEngine.Remove(method, hook);
        public static void Modify(MethodBase method, Delegate manipulator) =>
            HookEngine.Modify(method, manipulator, manipulator as ILContext.Manipulator ?? throw new ArgumentException("Expected an ILContext.Manipulator.", nameof(manipulator)));
        public static void Unmodify(MethodBase method, Delegate manipulator) => HookEngine.Unmodify(method, manipulator);

        public static MethodBase Method(Type type, string name, params Type[] parameterTypes)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            parameterTypes ??= Type.EmptyTypes;
            var found = type.GetMethods(all).Where(m => m.Name == name).ToArray();
            if (parameterTypes.Length > 0 || found.Length > 1) found = found.Where(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes)).ToArray();
            return found.Length == 1 ? found[0] : throw new MissingMethodException(type.FullName, name);
        }
    }
}

namespace MonoMod.RuntimeDetour
{
    static class HookEngine
    {
        sealed class Target
        {
            public MethodBase Method;
            public int Id, EntryId;
            public List<(object Key, ILContext.Manipulator Manipulator)> Manipulators = new List<(object, ILContext.Manipulator)>();
            public List<Delegate> Hooks = new List<Delegate>();
            public Prepared Body;
            public Delegate Entry;
        }

        sealed record Prepared(List<(SRE.OpCode OpCode, object Operand)> Code, List<(Type Type, bool Pinned)> Locals);
        sealed record Jump(int[] To);
        sealed record Local(int Index);

        static readonly object sync = new object();
        static readonly Dictionary<MethodBase, Target> targets = new Dictionary<MethodBase, Target>();
        static readonly Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();
        static readonly Harmony harmony = new Harmony("stubs.hookengine." + Guid.NewGuid().ToString("N"));
        static readonly DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
        static readonly Dictionary<short, SRE.OpCode> opcodes = typeof(SRE.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (SRE.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        static readonly Dictionary<string, SRE.OpCode> opcodesByName = opcodes.Values.ToDictionary(o => o.Name);
        static readonly MethodInfo gate = typeof(HookEngine).GetMethod(nameof(Gate), BindingFlags.NonPublic | BindingFlags.Static);
        static readonly MethodInfo bypassNext = typeof(HookEngine).GetMethod(nameof(BypassNext), BindingFlags.NonPublic | BindingFlags.Static);
        static readonly MethodInfo entry = typeof(DelegateTable).GetMethod(nameof(DelegateTable.Get), BindingFlags.NonPublic | BindingFlags.Static);
        static int lastId;
        [ThreadStatic] static int bypass;

        static bool Gate(int id)
        {
            if (bypass != id) return true;
            bypass = 0;
            return false;
        }

        static void BypassNext(int id) => bypass = id;

        internal static void Modify(MethodBase method, object key, ILContext.Manipulator manipulator)
        {
            lock (sync)
            {
                var t = Get(method);
                SetManipulators(t, new List<(object, ILContext.Manipulator)>(t.Manipulators) { (key, manipulator) });
            }
        }

        internal static void Unmodify(MethodBase method, object key)
        {
            lock (sync)
            {
                var t = Get(method);
                int at = t.Manipulators.FindLastIndex(m => m.Key.Equals(key));
                if (at < 0) return;
                var list = new List<(object, ILContext.Manipulator)>(t.Manipulators);
                list.RemoveAt(at);
                SetManipulators(t, list);
            }
        }

        internal static void Add(MethodBase method, Delegate hook)
        {
            lock (sync)
            {
                var t = Get(method);
                SetHooks(t, new List<Delegate>(t.Hooks) { hook });
            }
        }

        internal static void Remove(MethodBase method, Delegate hook)
        {
            lock (sync)
            {
                var t = Get(method);
                int at = t.Hooks.FindLastIndex(h => h.Equals(hook));
                if (at < 0) return;
                var list = new List<Delegate>(t.Hooks);
                list.RemoveAt(at);
                SetHooks(t, list);
            }
        }

        static Target Get(MethodBase method)
        {
            method = method.Module.ResolveMethod(method.MetadataToken);
            if (!targets.TryGetValue(method, out var t)) targets[method] = t = new Target { Method = method, Id = ++lastId };
            return t;
        }

        static void SetManipulators(Target t, List<(object, ILContext.Manipulator)> list)
        {
            var old = (t.Manipulators, t.Body);
            t.Body = list.Count == 0 ? null : Rewrite(t.Method, list);
            t.Manipulators = list;
            Install(t, () => (t.Manipulators, t.Body) = old);
        }

        static void SetHooks(Target t, List<Delegate> list)
        {
            var old = (t.Hooks, t.Entry, t.EntryId);
            t.Entry = list.Count == 0 ? null : Chain(t, list);
            t.EntryId = t.Entry == null ? 0 : DelegateTable.Add(t.Entry);
            t.Hooks = list;
            Install(t, () => (t.Hooks, t.Entry, t.EntryId) = old);
        }

        static void Install(Target t, Action rollback)
        {
            try { Patch(t); }
            catch
            {
                rollback();
                Patch(t);
                throw;
            }
        }

        static void Patch(Target t)
        {
            harmony.Unpatch(t.Method, HarmonyPatchType.All, harmony.Id);
            if (t.Body != null || t.Entry != null)
                harmony.Patch(t.Method, transpiler: new HarmonyMethod(typeof(HookEngine).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, SRE.ILGenerator generator, MethodBase original)
        {
            Target t;
            lock (sync) t = Get(original);
            var code = t.Body == null ? instructions.ToList() : Emit(t.Body, generator);
            if (t.Entry == null) return code;
            var start = generator.DefineLabel();
            code[0].labels.Add(start);
            var invoke = t.Entry.GetType().GetMethod("Invoke");
            var prologue = new List<CodeInstruction>
            {
                new CodeInstruction(SRE.OpCodes.Ldc_I4, t.Id), new CodeInstruction(SRE.OpCodes.Call, gate), new CodeInstruction(SRE.OpCodes.Brfalse, start),
                new CodeInstruction(SRE.OpCodes.Ldc_I4, t.EntryId), new CodeInstruction(SRE.OpCodes.Call, entry), new CodeInstruction(SRE.OpCodes.Castclass, t.Entry.GetType())
            };
            for (int i = 0; i < invoke.GetParameters().Length; i++)
            {
                var (op, operand) = Arg("ldarg", i);
                prologue.Add(new CodeInstruction(op, operand));
            }
            prologue.Add(new CodeInstruction(SRE.OpCodes.Callvirt, invoke));
            prologue.Add(new CodeInstruction(SRE.OpCodes.Ret));
            return prologue.Concat(code);
        }

        static List<CodeInstruction> Emit(Prepared body, SRE.ILGenerator generator)
        {
            var locals = body.Locals.Select(l => generator.DeclareLocal(l.Type, l.Pinned)).ToArray();
            var labels = new Dictionary<int, SRE.Label>();
            SRE.Label Label(int at)
            {
                if (!labels.TryGetValue(at, out var label)) labels[at] = label = generator.DefineLabel();
                return label;
            }
            var code = body.Code.Select(c => new CodeInstruction(c.OpCode, c.Operand switch
            {
                Jump j when c.OpCode.OperandType == SRE.OperandType.InlineSwitch => j.To.Select(Label).ToArray(),
                Jump j => Label(j.To[0]),
                Local v => locals[v.Index],
                var x => x
            })).ToList();
            foreach (var (at, label) in labels) code[at].labels.Add(label);
            return code;
        }

        static Prepared Rewrite(MethodBase method, List<(object Key, ILContext.Manipulator Manipulator)> manipulators)
        {
            var path = method.Module.Assembly.Location;
            if (!images.TryGetValue(path, out var image))
            {
                images[path] = image = File.ReadAllBytes(path);
                resolver.AddSearchDirectory(Path.GetDirectoryName(path));
                resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location));
            }
            var module = ModuleDefinition.ReadModule(new MemoryStream(image), new ReaderParameters { AssemblyResolver = resolver });
            var context = new ILContext(module.LookupToken(method.MetadataToken) as MethodDefinition ?? throw new MissingMethodException(method.DeclaringType.FullName, method.Name));
            foreach (var (_, manipulator) in manipulators) manipulator(context);
            context.Seal();
            return Prepare(method, context);
        }

        static Prepared Prepare(MethodBase method, ILContext context)
        {
            var typeArgs = method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
            var methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;
            MemberInfo Member(MemberReference r) => Resolve(context, r, method.Module, typeArgs, methodArgs);
            var native = method.GetMethodBody().LocalVariables;
            var locals = context.Body.Variables.Select(v => Array.IndexOf(context.OriginalVariables, v) is int at && at >= 0
                ? (native[at].LocalType, native[at].IsPinned)
                : ((Type)Member(v.VariableType is PinnedType p ? p.ElementType : v.VariableType), v.VariableType.IsPinned)).ToList();
            var instrs = context.Body.Instructions;
            var position = new Dictionary<Instruction, int>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < instrs.Count; i++) position[instrs[i]] = i;
            int Position(Instruction target) => target != null && position.TryGetValue(target, out int at) ? at : throw new InvalidOperationException("Branch target outside of " + context.Method.FullName);
            var code = new List<(SRE.OpCode, object)>();
            foreach (var instr in instrs)
            {
                var op = instr.OpCode;
                object x = instr.Operand;
                string name = op.Name.EndsWith(".s") ? op.Name[..^2] : op.Name;
                // An InlineSig operand, which is the calli instruction, throws here, whereas
                // MonoMod's IL hooks accept methods that use calli.
                code.Add(op.Code switch
                {
                    Code.Ldloc_0 or Code.Ldloc_1 or Code.Ldloc_2 or Code.Ldloc_3 => (SRE.OpCodes.Ldloc, new Local(op.Code - Code.Ldloc_0)),
                    Code.Stloc_0 or Code.Stloc_1 or Code.Stloc_2 or Code.Stloc_3 => (SRE.OpCodes.Stloc, new Local(op.Code - Code.Stloc_0)),
                    Code.Ldc_I4_S => (SRE.OpCodes.Ldc_I4, Convert.ToInt32(x)),
                    _ => op.OperandType switch
                    {
                        OperandType.ShortInlineBrTarget or OperandType.InlineBrTarget => (opcodesByName[name], new Jump(new[] { Position(x as Instruction) })),
                        OperandType.InlineSwitch => (opcodes[op.Value], new Jump(((Instruction[])x).Select(Position).ToArray())),
                        OperandType.ShortInlineVar or OperandType.InlineVar => (opcodesByName[name], new Local(x is VariableDefinition v ? v.Index : Convert.ToInt32(x))),
                        OperandType.ShortInlineArg or OperandType.InlineArg => Arg(name, x is ParameterDefinition p ? p.Sequence : Convert.ToInt32(x)),
                        OperandType.InlineI => (opcodes[op.Value], Convert.ToInt32(x)),
                        OperandType.InlineI8 => (opcodes[op.Value], Convert.ToInt64(x)),
                        OperandType.ShortInlineR => (opcodes[op.Value], Convert.ToSingle(x)),
                        OperandType.InlineR => (opcodes[op.Value], Convert.ToDouble(x)),
                        OperandType.InlineMethod or OperandType.InlineField or OperandType.InlineType or OperandType.InlineTok => (opcodes[op.Value], Member((MemberReference)x)),
                        OperandType.InlineSig => throw new NotSupportedException("calli is not supported in IL hooks: " + context.Method.FullName),
                        _ => (opcodes[op.Value], x)
                    }
                });
            }
            return new Prepared(code, locals);
        }

        static (SRE.OpCode OpCode, object Operand) Arg(string name, int index) =>
            name == "ldarg" && index < 4 ? (opcodesByName["ldarg." + index], null) : index < 256 ? (opcodesByName[name + ".s"], (byte)index) : (opcodesByName[name], (short)index);

        static MemberInfo Resolve(ILContext context, MemberReference r, Module module, Type[] typeArgs, Type[] methodArgs)
        {
            if (context.Imported.TryGetValue(r, out var known)) return known;
            if (r.Module == context.Module && r.MetadataToken.RID != 0 && r is not GenericParameter) return module.ResolveMember(r.MetadataToken.ToInt32(), typeArgs, methodArgs);
            Type T(TypeReference t) => (Type)Resolve(context, t, module, typeArgs, methodArgs);
            switch (r)
            {
                case GenericParameter p: return (p.Type == GenericParameterType.Method ? methodArgs : typeArgs)[p.Position];
                case GenericInstanceType g: return T(g.ElementType).MakeGenericType(g.GenericArguments.Select(T).ToArray());
                case ArrayType a: return a.IsVector ? T(a.ElementType).MakeArrayType() : T(a.ElementType).MakeArrayType(a.Rank);
                case ByReferenceType b: return T(b.ElementType).MakeByRefType();
                case PointerType p: return T(p.ElementType).MakePointerType();
                case TypeSpecification s: return T(s.ElementType);
                case TypeReference t:
                    var type = t.Resolve() ?? throw new TypeLoadException("Cannot resolve " + t.FullName);
                    return Runtime(type.Module).ResolveType(type.MetadataToken.ToInt32());
                case GenericInstanceMethod gm:
                    return ((MethodInfo)Resolve(context, gm.ElementMethod, module, typeArgs, methodArgs)).MakeGenericMethod(gm.GenericArguments.Select(T).ToArray());
                case MethodReference m:
                    var owner = T(m.DeclaringType);
                    var md = m.Resolve() ?? throw new MissingMethodException("Cannot resolve " + m.FullName);
                    var rm = Runtime(md.Module).ResolveMethod(md.MetadataToken.ToInt32());
                    return owner.IsConstructedGenericType ? MethodBase.GetMethodFromHandle(rm.MethodHandle, owner.TypeHandle) : rm;
                case FieldReference f:
                    var fieldOwner = T(f.DeclaringType);
                    var fd = f.Resolve() ?? throw new MissingFieldException("Cannot resolve " + f.FullName);
                    var rf = Runtime(fd.Module).ResolveField(fd.MetadataToken.ToInt32());
                    return fieldOwner.IsConstructedGenericType ? FieldInfo.GetFieldFromHandle(rf.FieldHandle, fieldOwner.TypeHandle) : rf;
            }
            throw new NotSupportedException("Unsupported operand " + r);
        }

        static Module Runtime(ModuleDefinition module) =>
            (AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == module.Assembly.Name.Name) ?? Assembly.Load(module.Assembly.Name.FullName)).ManifestModule;

        static Delegate Chain(Target t, List<Delegate> hooks)
        {
            Delegate Layer(int k, Type type) => k == 0 ? Native(t, type) : Wrap(hooks[k - 1], Layer(k - 1, OrigType(hooks[k - 1])), type);
            return Layer(hooks.Count, OrigType(hooks[^1]));
        }

        static Type OrigType(Delegate hook) =>
            hook.GetType().GetMethod("Invoke").GetParameters().FirstOrDefault()?.ParameterType is Type t && typeof(Delegate).IsAssignableFrom(t)
                ? t : throw new ArgumentException("The first parameter of a hook must be the orig delegate: " + hook.GetType());

        static Delegate Native(Target t, Type type)
        {
            var invoke = type.GetMethod("Invoke");
            var types = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            var expected = (t.Method.IsStatic ? Type.EmptyTypes : new[] { t.Method.DeclaringType }).Concat(t.Method.GetParameters().Select(p => p.ParameterType));
            if (t.Method is not MethodInfo method || invoke.ReturnType != method.ReturnType || !types.SequenceEqual(expected))
                throw new ArgumentException(type + " does not match " + t.Method.DeclaringType + "." + t.Method);
            var dm = new SRE.DynamicMethod("orig_" + method.Name, method.ReturnType, types, typeof(HookEngine).Module, true);
            var il = dm.GetILGenerator();
            il.Emit(SRE.OpCodes.Ldc_I4, t.Id);
            il.Emit(SRE.OpCodes.Call, bypassNext);
            for (int i = 0; i < types.Length; i++) il.Emit(SRE.OpCodes.Ldarg, (short)i);
            il.Emit(SRE.OpCodes.Call, method);
            il.Emit(SRE.OpCodes.Ret);
            return dm.CreateDelegate(type);
        }

        static Delegate Wrap(Delegate hook, Delegate inner, Type type)
        {
            var parameters = type.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            return Expression.Lambda(type, Expression.Invoke(Expression.Constant(hook), parameters.Prepend<Expression>(Expression.Constant(inner))), parameters).Compile();
        }
    }
}
