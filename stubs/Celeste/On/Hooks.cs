// Stand-in for the hook events generated for the game's methods: adding a handler installs a
// MonoMod Hook on the stand-in method, removing it disposes that hook.
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using MonoMod.RuntimeDetour;

namespace On.Celeste;

internal static class HookEvents {
    private static readonly Dictionary<System.Delegate, Hook> hooks = new();

    /// <summary>
    /// Only a public instance method declared on the type itself is found here, and a name with
    /// overloads makes GetMethod throw, while the generated hook events can reach a method of any
    /// access and name a single overload each.
    /// </summary>
    public static void Add(System.Type type, string method, System.Delegate handler)
        => hooks[handler] = new Hook(type.GetMethod(method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly), handler);

    public static void Remove(System.Delegate handler) {
        if (hooks.Remove(handler, out Hook hook))
            hook.Dispose();
    }
}

public static class Player {
    public delegate void orig_DashBegin(global::Celeste.Player self);
    public delegate void hook_DashBegin(orig_DashBegin orig, global::Celeste.Player self);
    public delegate global::Celeste.PlayerDeadBody orig_Die(global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
    public delegate global::Celeste.PlayerDeadBody hook_Die(orig_Die orig, global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);

    public static event hook_DashBegin DashBegin { add => HookEvents.Add(typeof(global::Celeste.Player), "DashBegin", value); remove => HookEvents.Remove(value); }
    public static event hook_Die Die { add => HookEvents.Add(typeof(global::Celeste.Player), "Die", value); remove => HookEvents.Remove(value); }
}

public static class SaveData {
    public delegate void orig_AddDeath(global::Celeste.SaveData self, global::Celeste.AreaKey area);
    public delegate void hook_AddDeath(orig_AddDeath orig, global::Celeste.SaveData self, global::Celeste.AreaKey area);

    public static event hook_AddDeath AddDeath { add => HookEvents.Add(typeof(global::Celeste.SaveData), "AddDeath", value); remove => HookEvents.Remove(value); }
}

public static class FallEffects {
    public delegate void orig_Render(global::Celeste.FallEffects self);
    public delegate void hook_Render(orig_Render orig, global::Celeste.FallEffects self);

    public static event hook_Render Render { add => HookEvents.Add(typeof(global::Celeste.FallEffects), "Render", value); remove => HookEvents.Remove(value); }
}

public static class FloatingDebris {
    public delegate void orig_Update(global::Celeste.FloatingDebris self);
    public delegate void hook_Update(orig_Update orig, global::Celeste.FloatingDebris self);

    public static event hook_Update Update { add => HookEvents.Add(typeof(global::Celeste.FloatingDebris), "Update", value); remove => HookEvents.Remove(value); }
}

public static class Level {
    public delegate void orig_Update(global::Celeste.Level self);
    public delegate void hook_Update(orig_Update orig, global::Celeste.Level self);

    public static event hook_Update Update { add => HookEvents.Add(typeof(global::Celeste.Level), "Update", value); remove => HookEvents.Remove(value); }
}
