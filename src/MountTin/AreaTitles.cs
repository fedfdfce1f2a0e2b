/*
 * On one map, this replays location-tagged cinematic texts. The first stay in a place's trigger
 * runs the normal reveal, and later entries show the texts fully typed, fade them to a dimmer
 * peak, hold them, then fade them out. Session flags record which tags were seen and which tag is
 * the current place. A weak table keeps one revisit coroutine per text, so entering another place
 * can fade out the old one.
 */
#pragma warning disable CS0618
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Celeste;
using Celeste.Mod.FemtoHelper.Entities;
using Celeste.Mod.FemtoHelper.Triggers;
using Celeste.Mod.MountTin;
using Monocle;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.MountTin;

public static class AreaTitles
{
    public const string MapSID = "pelvelio/MountTin/MountTin";

    private const string SeenFlag = "MountTin_areaSeen_";
    private const string HereFlag = "MountTin_areaHere_";
    private static readonly FieldInfo retriggerableField = typeof(CinematicText).GetField("Retriggerable");

    private static readonly ConditionalWeakTable<CinematicText, Coroutine> revisits =
        new ConditionalWeakTable<CinematicText, Coroutine>();

    // Each place is a trigger tagged by location that wraps one or more
    // texts. The first entry reveals it; coming back plays it again at a dim
    // opacity.
    public static float FadeInTime = 1f;
    public static float HoldTime = 4f;
    public static float FadeOutTime = 1f;

    // Peak opacity while a place is revisited. 0 is invisible and 1 is full
    // strength.
    public static float RevisitOpacity = 0.65f;

    /// <summary>
    /// This is the inverse of opacity = (1 − cos(π·p)) / 2, so 0 maps to 0, 1 maps to 1, and 0.65
    /// maps to acos(−0.3)/π ≈ 0.597. Values outside 0 to 1 give NaN.
    /// </summary>
    private static float RevisitPeak => (float)(Math.Acos(1f - 2f * RevisitOpacity) / Math.PI);

    public static void Load()
    {
        onStayHook = new Hook(
            typeof(CinematicTextTrigger).GetMethod("OnStay"),
            OnStay
        );
        awakeHook = new Hook(
            typeof(CinematicText).GetMethod("Awake"),
            OnAwake
        );
    }

    public static void Unload()
    {
        onStayHook?.Dispose();
        awakeHook?.Dispose();
        awakeHook = null;
        onStayHook = null;
    }

    private static bool InMountTin(Scene scene)
    {
        return scene is Level level && level.Session.Area.SID == MapSID;
    }

    private static void OnAwake(orig_Awake orig, CinematicText self, Scene scene)
    {
        // On this map every text is made retriggerable so it can be replayed.
        if (InMountTin(scene)) {
            retriggerableField.SetValue(self, true);
        }
        orig(self, scene);
    }

    private delegate void orig_OnStay(CinematicTextTrigger self, Player player);
    private delegate void orig_Awake(CinematicText self, Scene scene);

    private static Hook onStayHook;
    private static Hook awakeHook;

    /// <summary>
    /// While this tag's here flag is set, calls return at once, so a replay starts only when the
    /// player arrives from another tag. Re-entering the same place without visiting another does
    /// not replay it.
    /// </summary>
    private static void OnStay(orig_OnStay orig, CinematicTextTrigger self, Player player)
    {
        if (self.StopText || self.Scene is not Level level || !InMountTin(level)) {
            orig(self, player);
            return;
        }

        string tag = self.ActivationTag;
        Session session = level.Session;
        if (session.GetFlag(HereFlag + tag)) {
            return;
        }

        // One place at a time.
        session.Flags.RemoveWhere(flag => flag.StartsWith(HereFlag));
        session.SetFlag(HereFlag + tag, true);

        // On a first visit, other places' revisits fade out, then orig runs the normal reveal.
        if (!session.GetFlag(SeenFlag + tag)) {
            session.SetFlag(SeenFlag + tag, true);
            HideRevisits(self.List, tag);
            orig(self, player);
            return;
        }

        HideRevisits(self.List, tag);
        foreach (CinematicText text in self.List.Where(t => t.ActivationTag == tag && t.Scene != null)) {
            StartRevisit(text);
        }
    }

    private static void HideRevisits(System.Collections.Generic.IEnumerable<CinematicText> texts, string exceptTag)
    {
        foreach (CinematicText text in texts.Where(t => t.ActivationTag != exceptTag)) {
            // Only running coroutines still attached to an entity are redirected. Each gets a fade
            // that starts from the current DisappearPercent, so the text dims without jumping.
            if (revisits.TryGetValue(text, out Coroutine coroutine) && !coroutine.Finished && coroutine.Entity != null) {
                coroutine.Replace(FadeOut(text, text.DisappearPercent));
            }
        }
    }

    private static void StartRevisit(CinematicText text)
    {
        if (text.ActualSequence != null) {
            return;
        }
        // Removing the old coroutine first keeps two coroutines from writing DisappearPercent on
        // one text.
        if (revisits.TryGetValue(text, out Coroutine current)) {
            current.RemoveSelf();
        }
        Coroutine coroutine = new Coroutine(Revisit(text), true);
        revisits.AddOrUpdate(text, coroutine);
        text.Add(coroutine);
    }

    private static IEnumerator Revisit(CinematicText text)
    {
        text.Entered = true;
        text.Activated = true;
        text.Finished = true;
        text.FinalStringLen = text.Str.Length;

        float peak = RevisitPeak;
        // fade rises by DeltaTime / FadeInTime per frame, so with FadeInTime 1 at 60 fps it takes
        // about 60 frames.
        for (float fade = 0f; fade < 1f; fade += Engine.DeltaTime / FadeInTime) {
            text.DisappearPercent = fade * peak;
            yield return null;
        }
        text.DisappearPercent = peak;

        yield return HoldTime;
        yield return FadeOut(text, peak);
    }

    private static IEnumerator FadeOut(CinematicText text, float from)
    {
        // The rate from / FadeOutTime is fixed once, so the fade lasts FadeOutTime from any start:
        // 0.597 with FadeOutTime 1 falls by 0.597 per second. A FadeOutTime of 0 ends the loop
        // after one frame.
        for (float fade = from / FadeOutTime; from > 0f; from -= Engine.DeltaTime * fade) {
            text.DisappearPercent = from;
            yield return null;
        }
        // Clearing the played state lets the text trigger again.
        text.Entered = false;
        text.Activated = false;
        text.Finished = false;
        text.FinalStringLen = 0;
        text.DisappearPercent = 1f;
    }
}
