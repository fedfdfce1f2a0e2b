/*
 * While a DisableFallEffectsController is in the current scene, the FallEffects render hook
 * returns without calling the original, so FallEffects draws nothing. Load and Unload add and
 * remove that hook.
 */
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.galtatec.Entities;

[CustomEntity("DrasarioDoesThingsForOthersThisTime/welmemex/DisableFallEffectsController")]
[Tracked(false)]
public class DisableFallEffectsController : Entity
{
    public static void Load() {
        On.Celeste.FallEffects.Render += patch_FallEffects_Render;
    }

    public static void Unload() {
        On.Celeste.FallEffects.Render -= patch_FallEffects_Render;
    }

    private static void patch_FallEffects_Render(On.Celeste.FallEffects.orig_Render orig, FallEffects self) {
        // this seems to be the only "straightforward" way lmao
        if (Engine.Scene.Tracker.GetEntity<DisableFallEffectsController>() is not null) return;
        orig(self);
    }
}
