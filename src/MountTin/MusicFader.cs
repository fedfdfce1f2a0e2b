/*
 * When the player enters a trigger, the current music fades out, the session's music event
 * switches, and the new track fades in. MusicFader keeps a static three-phase state and writes its
 * volume straight to the current music instance. A global, persistent Updater entity drives Update
 * every frame, including pauses and transitions, and is added to each level that needs one.
 * Leaving the level or unloading resets everything to full volume.
 */
using System;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.MountTin;

[CustomEntity("FadingMusicToggleTrigger")]
public class FadingMusicToggleTrigger : Trigger
{
    private readonly string track;
    private readonly float fadeOutTime;
    private readonly float fadeInTime;
    private readonly int progress;

    public FadingMusicToggleTrigger(EntityData data, Microsoft.Xna.Framework.Vector2 offset)
        : base(data, offset)
    {
        // An empty track stops the music on switch, and a progress of 0 leaves the session's music
        // progress unchanged.
        track = data.Attr("track", "");
        fadeOutTime = data.Float("fadeOutTime", 2f);
        fadeInTime = data.Float("fadeInTime", 0.4f);
        progress = data.Int("progress", 0);
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        MusicFader.FadeTo(SceneAs<Level>(), track, fadeOutTime, fadeInTime, progress);
    }
}

public static class MusicFader
{
    private enum Phase { Idle, FadingOut, FadingIn }

    private static Phase phase = Phase.Idle;
    private static string pendingTrack = "";
    private static int pendingProgress;
    private static float fadeOutTime = 2f;
    private static float fadeInTime = 0.4f;
    private static float volume = 1f;
    private static Updater updater;
    private static Level updaterLevel;

    public static void Load()
    {
        Everest.Events.Level.OnLoadLevel += OnLoadLevel;
        Everest.Events.Level.OnExit += OnExit;
    }

    public static void Unload()
    {
        Everest.Events.Level.OnLoadLevel -= OnLoadLevel;
        Everest.Events.Level.OnExit -= OnExit;
        Reset();
    }

    public static void FadeTo(Level level, string track, float outTime, float inTime, int progress)
    {
        if (level == null) {
            return;
        }
        string next = Normalize(track);
        string current = Normalize(level.Session.Audio.Music.Event);
        // While fading out, the request is compared against the pending target; otherwise it is
        // compared against the playing track. Repeating the same request therefore does nothing.
        if (Same(next, phase == Phase.FadingOut ? pendingTrack : current)) {
            return;
        }
        fadeOutTime = Math.Max(0f, outTime);
        fadeInTime = Math.Max(0f, inTime);
        // The fade-in starts from the current volume, not from zero.
        if (phase == Phase.FadingOut && Same(next, current)) {
            // Walked back out before the old track stopped, so nothing changed.
            phase = Phase.FadingIn;
            EnsureUpdater(level);
            return;
        }
        pendingTrack = next;
        pendingProgress = progress;
        // The switch happens at once when nothing is playing, the fade-out time is 0, or the
        // volume is already 0.
        if (current.Length == 0 || fadeOutTime <= 0f || volume <= 0f) {
            Switch(level);
        } else {
            phase = Phase.FadingOut;
        }
        EnsureUpdater(level);
    }

    internal static void Update(Level level)
    {
        if (phase == Phase.Idle) {
            return;
        }
        // step is the share of full volume per frame, taken from unscaled frame time; a time of 0
        // gives 1, finishing in one frame. With fadeOutTime 2 at 60 fps, step ≈ 0.0083, so the
        // fade takes about 120 frames.
        float step = (phase == Phase.FadingOut ? fadeOutTime : fadeInTime) <= 0f
            ? 1f
            : Engine.RawDeltaTime / (phase == Phase.FadingOut ? fadeOutTime : fadeInTime);
        if (phase == Phase.FadingOut) {
            volume = Math.Max(0f, volume - step);
            ApplyVolume();
            if (volume <= 0f) {
                Switch(level);
            }
        } else if (phase == Phase.FadingIn) {
            volume = Math.Min(1f, volume + step);
            ApplyVolume();
            if (volume >= 1f) {
                phase = Phase.Idle;
            }
        }
    }

    private static void Switch(Level level)
    {
        AudioState audio = level.Session.Audio;
        // An empty track clears the event and ends at full volume with no fade-in.
        audio.Music.Event = pendingTrack.Length == 0 ? null : pendingTrack;
        if (pendingProgress > 0) {
            audio.Music.Progress = pendingProgress;
        }
        audio.Apply(forceSixteenthNoteHack: false);
        if (pendingTrack.Length == 0) {
            volume = 1f;
            phase = Phase.Idle;
            return;
        }
        // The new track starts silent and fades in, unless fadeInTime is 0.
        volume = fadeInTime <= 0f ? 1f : 0f;
        ApplyVolume();
        phase = volume >= 1f ? Phase.Idle : Phase.FadingIn;
    }

    private static void ApplyVolume()
    {
        Audio.CurrentMusicEventInstance?.setVolume(volume);
    }

    private static void EnsureUpdater(Level level)
    {
        // A new Updater is made for each level, and the static field then points at the newest
        // one.
        if (updater == null || updaterLevel != level) {
            updater = new Updater();
            updaterLevel = level;
            level.Add(updater);
        }
    }

    private static void OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        // A fade in progress keeps going in a freshly loaded level.
        if (phase != Phase.Idle) {
            EnsureUpdater(level);
        }
    }

    private static void OnExit(Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow)
    {
        Reset();
    }

    private static void Reset()
    {
        // Volume is written back only if a fade had changed it.
        bool changed = phase != Phase.Idle || volume < 1f;
        phase = Phase.Idle;
        pendingTrack = "";
        volume = 1f;
        if (changed) {
            ApplyVolume();
        }
    }

    private static string Normalize(string track)
    {
        // Whitespace or null becomes empty. Other names are trimmed and passed through
        // SFX.EventnameByHandle, with null read as empty, so comparisons use one form.
        return string.IsNullOrWhiteSpace(track) ? "" : SFX.EventnameByHandle(track.Trim()) ?? "";
    }

    private static bool Same(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private class Updater : Entity
    {
        public Updater()
        {
            // Global and Persistent keep it alive across room changes, and the update tags keep
            // fades running while frozen, paused or mid transition.
            Tag = Tags.Global | Tags.Persistent | Tags.TransitionUpdate | Tags.FrozenUpdate | Tags.PauseUpdate;
        }

        public override void Update()
        {
            base.Update();
            if (Scene is Level level) {
                MusicFader.Update(level);
            }
        }

        public override void Removed(Monocle.Scene scene)
        {
            base.Removed(scene);
            // The static is cleared only if this is still the current updater, so removing an
            // older one cannot drop a newer one.
            if (MusicFader.updater == this) {
                MusicFader.updater = null;
            }
        }
    }
}
