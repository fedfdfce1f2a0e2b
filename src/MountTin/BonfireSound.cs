/*
 * Hooks the two-argument Audio.Play so that a campfire-start event played inside a WithLightVolume
 * callback gets the given volume. The static pendingVolume is set only while the callback runs and
 * is reset in finally, even if the callback throws. If the overload is not found, no hook is made
 * and the volume is ignored.
 */
#pragma warning disable CS0618
using System;
using System.Reflection;
using Celeste;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.MountTin;

public static class BonfireSound
{
    private const string LightEvent = "event:/env/local/campfire_start";

    private static Hook playHook;
    private static float pendingVolume;

    public static void Load()
    {
        MethodInfo play = typeof(Audio).GetMethod("Play", BindingFlags.Public | BindingFlags.Static,
            null, new Type[] { typeof(string), typeof(Vector2) }, null);
        if (play != null) {
            playHook = new Hook(play, OnPlay);
        }
    }

    public static void Unload()
    {
        playHook?.Dispose();
        playHook = null;
    }

    public static void WithLightVolume(float volume, Action light)
    {
        pendingVolume = volume;
        try {
            light();
        }
        finally {
            pendingVolume = 0f;
        }
    }

    private delegate EventInstance orig_Play(string path, Vector2 position);

    private static EventInstance OnPlay(orig_Play orig, string path, Vector2 position)
    {
        EventInstance instance = orig(path, position);
        // A volume of 0 or less leaves the event at its default.
        if (pendingVolume > 0f && instance != null && path == LightEvent) {
            instance.setVolume(pendingVolume);
        }
        return instance;
    }
}
