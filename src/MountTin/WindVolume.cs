/*
 * Lowers the current ambience event to Volume on every frame while a level with SID
 * AreaTitles.MapSID updates. It resets it to full volume on level exit or Unload. Load and Unload
 * pair the two hooks.
 */
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.MountTin;

public static class WindVolume {
    public static float Volume = 0.6f;
    /// <summary>
    /// Set once the volume has been changed, so Restore only touches FMOD after a change.
    /// </summary>
    private static bool applied;

    public static void Load() {
        On.Celeste.Level.Update += OnLevelUpdate;
        Everest.Events.Level.OnExit += OnExit;
    }

    public static void Unload() {
        On.Celeste.Level.Update -= OnLevelUpdate;
        Everest.Events.Level.OnExit -= OnExit;
        Restore();
    }

    private static void OnLevelUpdate(On.Celeste.Level.orig_Update orig, Level self) {
        orig.Invoke(self);
        // Runs after the original update, so the lowered volume is applied again each frame for
        // that map only.
        if (self.Session.Area.SID != AreaTitles.MapSID)
            return;
        Audio.CurrentAmbienceEventInstance?.setVolume(Volume);
        applied = true;
    }

    private static void OnExit(Level level, global::Celeste.LevelExit exit,
        global::Celeste.LevelExit.Mode mode, Session session, HiresSnow snow) {
        Restore();
    }

    private static void Restore() {
        if (!applied)
            return; // громкость не меняли — FMOD не трогаем
        Audio.CurrentAmbienceEventInstance?.setVolume(1f);
        applied = false;
    }
}
