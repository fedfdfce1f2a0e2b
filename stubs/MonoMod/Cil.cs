// Stand-in for MonoMod: ILContext, ILCursor and IL pattern matching over Harmony's CodeInstruction list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MonoMod.Cil;

public enum MoveType { Before, After, AfterLabel }

public class ILContext {
    public delegate void Manipulator(ILContext il);

    public readonly List<CodeInstruction> Instrs;
    public readonly ILGenerator ILGenerator;

    public ILContext(List<CodeInstruction> instrs, ILGenerator generator) {
        Instrs = instrs;
        ILGenerator = generator;
    }
}

public class ILLabel {
    public readonly Label Label;

    public ILLabel(Label label) => Label = label;
}

public class ILCursor {
    static readonly List<Delegate> delegates = new(); // closures called by emitted code

    public readonly ILContext Context;
    CodeInstruction next; // the cursor stands before this instruction; null at the end
    bool afterLabel;

    public ILCursor(ILContext context) {
        Context = context;
        next = context.Instrs.FirstOrDefault();
    }

    public int Index => next == null ? Context.Instrs.Count : Context.Instrs.IndexOf(next);

    public ILCursor Clone() => new ILCursor(Context) { next = next, afterLabel = afterLabel };

    /// <summary>
    /// MoveType.After does not step past the instruction at index here, unlike MonoMod, where the
    /// cursor lands after it; TryGotoNext gets the same result by passing an index it has already
    /// advanced.
    /// </summary>
    public void Goto(int index, MoveType moveType) {
        next = index < Context.Instrs.Count ? Context.Instrs[index] : null;
        afterLabel = moveType == MoveType.AfterLabel;
    }

    public bool TryGotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates) {
        List<CodeInstruction> instrs = Context.Instrs;
        for (int i = Index; i + predicates.Length <= instrs.Count; i++) {
            int n = 0;
            while (n < predicates.Length && predicates[n](instrs[i + n])) n++;
            if (n < predicates.Length) continue;
            Goto(moveType == MoveType.After ? i + n : i, moveType);
            return true;
        }
        return false;
    }

    public ILLabel DefineLabel() => new ILLabel(Context.ILGenerator.DefineLabel());

    public void MarkLabel(ILLabel label) => next.labels.Add(label.Label);

    public void EmitBrtrue(ILLabel label) => Emit(OpCodes.Brtrue, label.Label);

    public void EmitLdarg1() => Emit(OpCodes.Ldarg_1);

    public void EmitDelegate<T>(T del) where T : Delegate {
        if (del.Target == null) {
            Emit(OpCodes.Call, del.Method);
            return;
        }
        int slot;
        lock (delegates) {
            slot = delegates.Count;
            delegates.Add(del);
        }
        MethodInfo invoke = typeof(T).GetMethod("Invoke");
        LocalBuilder[] locals = invoke.GetParameters().Select(p => Context.ILGenerator.DeclareLocal(p.ParameterType)).ToArray();
        for (int i = locals.Length - 1; i >= 0; i--) Emit(OpCodes.Stloc, locals[i]);
        Emit(OpCodes.Ldc_I4, slot);
        Emit(OpCodes.Call, typeof(ILCursor).GetMethod(nameof(GetDelegate)));
        Emit(OpCodes.Castclass, typeof(T));
        foreach (LocalBuilder local in locals) Emit(OpCodes.Ldloc, local);
        Emit(OpCodes.Callvirt, invoke);
    }

    public static Delegate GetDelegate(int slot) {
        lock (delegates) return delegates[slot];
    }

    void Emit(OpCode opcode, object operand = null) {
        CodeInstruction instr = new CodeInstruction(opcode, operand);
        if (afterLabel && next != null) {
            instr.labels.AddRange(next.labels);
            next.labels.Clear();
        }
        Context.Instrs.Insert(Index, instr);
    }
}

public static class ILPatternMatchingExt {
    public static bool MatchLdarg0(this CodeInstruction instr) => instr.opcode == OpCodes.Ldarg_0;

    public static bool MatchDup(this CodeInstruction instr) => instr.opcode == OpCodes.Dup;

    public static bool MatchLdfld(this CodeInstruction instr, out FieldInfo field) {
        field = instr.opcode == OpCodes.Ldfld ? instr.operand as FieldInfo : null;
        return field != null;
    }

    public static bool MatchLdfld<T>(this CodeInstruction instr, string name) => IsField<T>(instr, OpCodes.Ldfld, name);

    public static bool MatchStfld<T>(this CodeInstruction instr, string name) => IsField<T>(instr, OpCodes.Stfld, name);

    public static bool MatchCall(this CodeInstruction instr, MethodBase method) =>
        instr.opcode == OpCodes.Call && instr.operand is MethodBase m && m == method;

    static bool IsField<T>(CodeInstruction instr, OpCode opcode, string name) =>
        instr.opcode == opcode && instr.operand is FieldInfo f && f.DeclaringType == typeof(T) && f.Name == name;
}
