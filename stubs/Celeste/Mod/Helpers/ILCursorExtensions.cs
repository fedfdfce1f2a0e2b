// Stand-in for the mod loader's IL helper: TryGotoNextBestFit finds the shortest in-order (not necessarily adjacent) match.
using System;
using System.Collections.Generic;
using HarmonyLib;
using MonoMod.Cil;

namespace Celeste.Mod.Helpers;

public static class ILCursorExtensions {
    public static bool TryGotoNextBestFit(this ILCursor cursor, MoveType moveType, params Func<CodeInstruction, bool>[] predicates) {
        List<CodeInstruction> instrs = cursor.Context.Instrs;
        int first = -1, last = -1;
        for (int i = cursor.Index; i < instrs.Count; i++) {
            if (!predicates[0](instrs[i])) continue;
            // The earliest match of each following predicate gives the shortest span from i.
            int j = i;
            for (int n = 1; n < predicates.Length && j < instrs.Count; n++)
                for (j++; j < instrs.Count && !predicates[n](instrs[j]); j++) { }
            if (j >= instrs.Count) break; // no match from i, so none from later either
            if (first < 0 || j - i < last - first) (first, last) = (i, j);
        }
        if (first < 0) return false;
        cursor.Goto(moveType == MoveType.After ? last + 1 : first, moveType);
        return true;
    }
}
