// Stand-in for MonoMod: Hook runs a delegate in place of a method, through one Harmony prefix per method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MonoMod.RuntimeDetour;

public class Hook : IDisposable {
    internal static readonly Harmony Harmony = new Harmony("MonoMod.RuntimeDetour");
    static readonly Dictionary<RuntimeMethodHandle, List<Hook>> chains = new(); // oldest first
    [ThreadStatic] static RuntimeMethodHandle bypass; // the next call of this method runs its original body

    readonly MethodBase target;
    readonly Delegate hook, orig;
    readonly MethodInfo invoke, prefix;
    readonly Func<object[], object> original;

    public Hook(MethodBase target, Delegate hook) {
        this.target = target;
        this.hook = hook;
        invoke = hook.GetType().GetMethod("Invoke");
        // orig: a delegate of the hook's first parameter type that boxes its args and calls Next.
        Type origType = invoke.GetParameters()[0].ParameterType;
        MethodInfo origInvoke = origType.GetMethod("Invoke");
        ParameterExpression[] ps = origInvoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
        Expression body = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(Next), BindingFlags.NonPublic | BindingFlags.Instance),
            Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
        if (origInvoke.ReturnType != typeof(void)) body = Expression.Convert(body, origInvoke.ReturnType);
        orig = Expression.Lambda(origType, body, ps).Compile();
        // The cast to MethodInfo makes a constructor target throw InvalidCastException here, while
        // MonoMod's Hook also accepts constructors.
        original = MakeInvoker((MethodInfo)target);
        prefix = typeof(Hook).GetMethod(((MethodInfo)target).ReturnType == typeof(void) ? nameof(VoidPrefix) : nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static);
        lock (chains) {
            if (!chains.TryGetValue(target.MethodHandle, out List<Hook> chain)) {
                Harmony.Patch(target, new HarmonyMethod(prefix));
                chains[target.MethodHandle] = chain = new List<Hook>();
            }
            chain.Add(this);
        }
    }

    public void Dispose() {
        lock (chains) {
            if (!chains.TryGetValue(target.MethodHandle, out List<Hook> chain) || !chain.Remove(this)) return;
            if (chain.Count > 0) return;
            chains.Remove(target.MethodHandle);
            Harmony.Unpatch(target, prefix);
        }
    }

    object Call(object[] args) => invoke.Invoke(hook, BindingFlags.DoNotWrapExceptions, null, args.Prepend(orig).ToArray(), null);

    // Called by orig: runs the next older hook, or the original body.
    object Next(object[] args) {
        Hook older;
        lock (chains) {
            int i = chains.TryGetValue(target.MethodHandle, out List<Hook> chain) ? chain.IndexOf(this) : -1;
            older = i > 0 ? chain[i - 1] : null;
        }
        if (older != null) return older.Call(args);
        bypass = target.MethodHandle;
        return original(args);
    }

    // Returns false when the original body should run.
    static bool Run(MethodBase method, object self, object[] args, out object result) {
        result = null;
        if (bypass == method.MethodHandle) {
            bypass = default;
            return false;
        }
        Hook newest;
        lock (chains) newest = chains.TryGetValue(method.MethodHandle, out List<Hook> chain) && chain.Count > 0 ? chain[^1] : null;
        if (newest == null) return false;
        result = newest.Call(method.IsStatic ? args : args.Prepend(self).ToArray());
        return true;
    }

    static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args) => !Run(__originalMethod, __instance, __args, out _);

    static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result) {
        if (!Run(__originalMethod, __instance, __args, out object result)) return true;
        __result = result;
        return false;
    }

    // A non-virtual call of the method with its args (self first) from an array.
    static Func<object[], object> MakeInvoker(MethodInfo method) {
        DynamicMethod dm = new DynamicMethod("orig_" + method.Name, typeof(object), new[] { typeof(object[]) }, typeof(Hook).Module, true);
        ILGenerator il = dm.GetILGenerator();
        IEnumerable<Type> types = method.GetParameters().Select(p => p.ParameterType);
        if (!method.IsStatic) types = types.Prepend(method.DeclaringType);
        int i = 0;
        foreach (Type type in types) {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldc_I4, i);
            il.Emit(OpCodes.Ldelem_Ref);
            il.Emit(i++ == 0 && !method.IsStatic && type.IsValueType ? OpCodes.Unbox : OpCodes.Unbox_Any, type);
        }
        il.Emit(OpCodes.Call, method);
        if (method.ReturnType == typeof(void)) il.Emit(OpCodes.Ldnull);
        else if (method.ReturnType.IsValueType) il.Emit(OpCodes.Box, method.ReturnType);
        il.Emit(OpCodes.Ret);
        return dm.CreateDelegate<Func<object[], object>>();
    }
}
