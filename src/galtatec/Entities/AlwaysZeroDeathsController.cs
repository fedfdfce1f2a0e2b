/*
 * Keeps a level's death counts at zero while an AlwaysZeroDeathsController is in the scene. Load
 * installs hooks that check the scene tracker on each call. AddDeath is skipped, Player.Die passes
 * false for registerDeathInStats, and the pause menu's save-and-quit handler stores Session.Deaths
 * without adding to it. When SpeedrunTool is loaded, its UpdateTimeAndDeaths also sees the player
 * as dead. Update separately zeroes both session counters every frame, and Unload removes every
 * hook Load added.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.galtatec.Entities;

[CustomEntity("DrasarioDoesThingsForOthersThisTime/welmemex/AlwaysZeroDeathsController")]
[Tracked(false)]
public class AlwaysZeroDeathsController : Entity {
    
    /// <summary>
    /// Both IL hooks are kept so Unload can dispose them; a field stays null if its hook was never
    /// created, which the null-conditional disposes tolerate.
    /// </summary>
    private static ILHook pauseSaveAndQuitDelegateHook;
    private static ILHook updateTimeAndDeathsHook;
    public static void Load() {
        On.Celeste.SaveData.AddDeath += patch_SaveData_AddDeaths;
        On.Celeste.Player.Die += patch_Player_Die;
        
        // Targets a method found by reflection on a non-public nested type of Level; the patch
        // below looks in it for the increment of Session.Deaths.
        pauseSaveAndQuitDelegateHook = new ILHook(
        typeof(Level).GetNestedType("<>c__DisplayClass149_0", BindingFlags.NonPublic)
                    .GetMethod("<Pause>b__8", BindingFlags.NonPublic | BindingFlags.Instance),
                    patch_Level_Pause_SaveAndQuitDelegate);

        // Type.GetType returns null when the SpeedrunTool assembly isn't loaded, so GetMethod then
        // throws, the catch logs at info level and the field stays null.
        try {
        updateTimeAndDeathsHook = new ILHook(
                        Type.GetType("Celeste.Mod.SpeedrunTool.SaveLoad.StateManager, SpeedrunTool, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null")
                        .GetMethod("UpdateTimeAndDeaths", BindingFlags.NonPublic | BindingFlags.Instance),
                        patch_SpeedrunTool_UpdateTimeAndDeaths);
        Logger.Info("welmemex", "hooked speedruntool!");
        
        }
        catch {
        Logger.Info("welmemex", "failed to hook speedruntool! this is normal if the mod isnt enabled; dont worry about it");
        }
    }

    public static void Unload() {
        On.Celeste.SaveData.AddDeath -= patch_SaveData_AddDeaths;
        On.Celeste.Player.Die -= patch_Player_Die;

        pauseSaveAndQuitDelegateHook?.Dispose();
        updateTimeAndDeathsHook?.Dispose();
    }

    /// <summary>
    /// Finds the load of Session.Deaths and the later store to Deaths, then inserts a tracker check
    /// at the load that can branch straight to the store.
    /// </summary>
    private static void patch_Level_Pause_SaveAndQuitDelegate(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        ILLabel jumpPastDeathIncrement = cursor.DefineLabel();
        
        // MoveType.After leaves the cursor just past the Deaths load, with the session and current
        // count on the stack, which is where the branch goes.
        bool nextIndex_success = cursor.TryGotoNextBestFit(MoveType.After,
            instr => instr.MatchLdarg0(),
            instr => instr.MatchLdfld(out _),
            instr => instr.MatchLdfld<Level>("Session"),
            instr => instr.MatchDup(),
            instr => instr.MatchLdfld<Session>("Deaths"));
        // On either failed match the method returns before emitting anything, so the handler runs
        // unchanged.
        if (!nextIndex_success) {
            logHookFailure("going before the death incrementing");
            return;
        }
        ILCursor incrementDeathCursor = cursor.Clone();
        
        // AfterLabel places the cursor in front of the stfld itself, so the label marked there
        // makes the branch land on the store rather than past it.
        bool skipDeathIndex_success = cursor.TryGotoNext(MoveType.AfterLabel,
            instr => instr.MatchStfld<Session>("Deaths"));
        if (!skipDeathIndex_success) {
            logHookFailure("going after the death incrementing");
            return;
        }
        ILCursor skipDeathCursor = cursor.Clone();
        
        // reset cursor to start at same spot as above
        cursor = incrementDeathCursor;
        
        // add our hook
        cursor.EmitDelegate(shouldJumpPastDeathIncrement);
        // When the controller exists, execution jumps past the increment straight to the store,
        // which writes the unchanged count back.
        cursor.EmitBrtrue(jumpPastDeathIncrement);
        
        // reset cursor to jump after normal death increment
        cursor = skipDeathCursor;
        // The label sits on the store of Deaths, where the stack holds the same session and count
        // as at the branch; AddDeath still runs after it, and the AddDeath hook skips it itself.
        cursor.MarkLabel(jumpPastDeathIncrement);
    }
    /// <summary>
    /// Inserts after the IsPlayerDead call, so the delegate receives that call's bool plus the
    /// level and hands its own bool to the rest of UpdateTimeAndDeaths.
    /// </summary>
    private static void patch_SpeedrunTool_UpdateTimeAndDeaths(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        Type celesteExtensionType = Type.GetType("Celeste.Mod.SpeedrunTool.Extensions.CelesteExtensions, SpeedrunTool, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null");
        MethodInfo method_IsPlayerDead = celesteExtensionType.GetMethod("IsPlayerDead");
        
        bool isDeadIndex = cursor.TryGotoNext(MoveType.After,
            instr => instr.MatchCall(method_IsPlayerDead));
        // Without a match the method is left as it was and only an error is logged.
        if (!isDeadIndex) {
            Logger.Error("welmemex", "failed to hook speedruntool! report to jdoe or drasario");
            return;
        } 
        
        cursor.EmitLdarg1(); // push level; arg1 is the level instance
        cursor.EmitDelegate(overrideIsDead); // pop level and bool : orig and outputs new bool
    }

    /// <summary>
    /// The original AddDeath never runs for this call while the current scene tracks the
    /// controller; otherwise the call passes through untouched.
    /// </summary>
    private static void patch_SaveData_AddDeaths(On.Celeste.SaveData.orig_AddDeath orig, SaveData self, AreaKey area) {
        if (Engine.Scene.Tracker.GetEntity<AlwaysZeroDeathsController>() is not null) return;
        orig(self, area);
    }
    
    /// <summary>
    /// Only registerDeathInStats changes, forced to false when the controller exists; the other
    /// arguments and the returned dead body pass through as is.
    /// </summary>
    private static PlayerDeadBody patch_Player_Die(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats) {
        return orig(self, direction, evenIfInvincible, Engine.Scene.Tracker.GetEntity<AlwaysZeroDeathsController>() is not null ? false : registerDeathInStats);
    }

    /// <summary>
    /// Runs each frame the entity is updated and does nothing outside a Level; zeroing every frame
    /// also clears counts that existed before the controller appeared.
    /// </summary>
    public override void Update() {
        if (Engine.Scene is not Level level) return;
        level.Session.DeathsInCurrentLevel = 0;
        level.Session.Deaths = 0;
    }

    /// <summary>
    /// Reads Engine.Scene's tracker, unlike overrideIsDead, which uses the level handed in by the
    /// hooked method.
    /// </summary>
    private static bool shouldJumpPastDeathIncrement() => Engine.Scene.Tracker.GetEntity<AlwaysZeroDeathsController>() is not null;
    /// <summary>
    /// Example: with no controller in level, an orig of false stays false; with one, the result is
    /// true even when IsPlayerDead returned false.
    /// </summary>
    private static bool overrideIsDead(bool orig, Level level) {
        if (level.Tracker.GetEntity<AlwaysZeroDeathsController>() is null) return orig;
        return true;
    }

    /// <summary>
    /// Shared by both failure paths of the pause patch; location is inserted into the logged
    /// message.
    /// </summary>
    internal static void logHookFailure(string location) {
        Logger.Error("welmemex", $"failed to hook the save and quit delegate in level.pause while {location}!");
    }
}
