// Stand-in for MonoMod: ILHook lets a manipulator rewrite a method's IL, through a Harmony transpiler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour;

public class ILHook : IDisposable {
    static readonly Dictionary<RuntimeMethodHandle, List<ILContext.Manipulator>> manipulators = new();
    static readonly MethodInfo transpiler = typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static);

    readonly MethodBase target;
    readonly ILContext.Manipulator manipulator;
    bool disposed;

    public ILHook(MethodBase target, ILContext.Manipulator manipulator) {
        this.target = target ?? throw new ArgumentNullException(nameof(target));
        this.manipulator = manipulator;
        lock (manipulators) {
            if (!manipulators.TryGetValue(target.MethodHandle, out List<ILContext.Manipulator> list))
                manipulators[target.MethodHandle] = list = new List<ILContext.Manipulator>();
            list.Add(manipulator);
        }
        try {
            Apply();
        } catch {
            Dispose();
            throw;
        }
    }

    public void Dispose() {
        if (disposed) return;
        disposed = true;
        lock (manipulators) manipulators[target.MethodHandle].Remove(manipulator);
        Apply();
    }

    // Harmony runs the transpiler each time it patches: re-patch so that it applies the current manipulators once.
    void Apply() {
        Hook.Harmony.Unpatch(target, transpiler);
        if (Manipulators(target).Length > 0) Hook.Harmony.Patch(target, transpiler: new HarmonyMethod(transpiler));
    }

    static ILContext.Manipulator[] Manipulators(MethodBase method) {
        lock (manipulators) return manipulators[method.MethodHandle].ToArray();
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original) {
        List<CodeInstruction> instrs = instructions.ToList();
        foreach (ILContext.Manipulator manipulator in Manipulators(original)) manipulator(new ILContext(instrs, generator));
        return instrs;
    }
}
