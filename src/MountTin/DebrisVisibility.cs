/*
 * On this map, FloatingDebris visibility is overridden after each update; orig runs first, so the
 * forced value wins over anything Update set. The hook is added at module load and removed at
 * unload.
 */
using Celeste;
using Celeste.Mod.MountTin;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.MountTin;

public static class DebrisVisibility
{
    public static void Load()
    {
        On.Celeste.FloatingDebris.Update += OnUpdate;
    }

    public static void Unload()
    {
        On.Celeste.FloatingDebris.Update -= OnUpdate;
    }

    private static void OnUpdate(On.Celeste.FloatingDebris.orig_Update orig, FloatingDebris self)
    {
        orig(self);
        // On this map floating debris is always kept visible.
        if (self.Scene is Level level && level.Session.Area.SID == AreaTitles.MapSID) {
            self.Visible = true;
        }
    }
}
