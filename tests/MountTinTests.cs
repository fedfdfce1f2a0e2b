// MountTin's jobs on the stand-in host: streaming, dream block recolour, music fade, bonfire, area titles, wind, debris.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.FemtoHelper.Entities;
using Celeste.Mod.MountTin;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests;

public class MountTinTests {
    /// <summary>
    /// P is the player entity prepended to every room, and S is the map SID under which the
    /// MountTin-only behaviour applies; the "test/map" cases check the same entities without it.
    /// </summary>
    const string P = """{"name": "player", "id": 1, "x": 40, "y": 180}""", S = "pelvelio/MountTin/MountTin";

    /// <summary>
    /// Lists the sorted X of every room entity except the player and the streaming controller, so
    /// an assert compares which entities currently exist; entities sharing an X, such as the dream
    /// block and jump-through at 1000, appear twice.
    /// </summary>
    static string Here(Host h) => string.Join(",", h.Level.Entities.Where(e => e is not Player and not EntityStreamingController).Select(e => e.X).Order());

    [Fact]
    public void Streaming() {
        // Console output is captured around construction because the controller reports
        // unspawnable types while the level loads; the finally restores it even if loading throws.
        StringWriter log = new();
        TextWriter o = Console.Out;
        Console.SetOut(log);
        Host h;
        try {
            // The controller streams only the listed types, loads within 100 px, unloads 50 px
            // further out and spawns at most one group per frame.
            h = new(P + """
                ,{"name": "EntityStreamingController", "id": 2, "x": 0, "y": 0, "loadRadius": 100, "unloadMargin": 50, "maxGroupsPerFrame": 1,
                  "types": "jumpThru,spring,wallSpringLeft,hanginglamp,floatingDebris"},
                {"name": "jumpThru", "id": 3, "x": 200, "y": 100, "width": 32},
                {"name": "spring", "id": 4, "x": 0, "y": 180},
                {"name": "spring", "id": 5, "x": 800, "y": 180},
                {"name": "wallSpringLeft", "id": 6, "x": 810, "y": 180},
                {"name": "hanginglamp", "id": 7, "x": 760, "y": 170},
                {"name": "dreamBlock", "id": 8, "x": 1000, "y": 108, "width": 16, "height": 16},
                {"name": "jumpThru", "id": 9, "x": 1000, "y": 100, "width": 32},
                {"name": "spring", "id": 10, "x": 1400, "y": 180, "nodes": [[1400, 100]]},
                {"name": "floatingDebris", "id": 11, "x": 1500, "y": 60}
                """, width: 1600);
        } finally {
            Console.SetOut(o);
        }
        using (h) {
            Assert.Contains("[EntityStreaming] room a: can't spawn 'floatingDebris'", log.ToString());
            // At the start the entities at 760, 800 and 810 are missing, while the spring at 0 and
            // the jump-through at 200 are present.
            Assert.Equal("0,200,1000,1000,1400,1500", Here(h));
            h.MoveTo(120, 180);
            // A move to x=120 changes nothing.
            Assert.Equal("0,200,1000,1000,1400,1500", Here(h));
            Session s = h.Level.Session;
            // The wall spring at 810 is marked as not to be loaded before the player comes near,
            // so it must never appear.
            s.DoNotLoad.Add(new EntityID("a", 6));
            h.MoveTo(800, 180);
            // Parsed as `e is not Player && (e.X is 760 or 800)`: with maxGroupsPerFrame 1, only
            // one of the two groups has spawned after the first frame near them.
            Assert.Single(h.Level.Entities, e => e is not Player && e.X is 760 or 800);
            h.Frames();
            // One more frame brings in the second group, and 810 stays absent because of
            // DoNotLoad.
            Assert.Equal("760,800,1000,1000,1400,1500", Here(h));
            // Room b has the same bounds, and the session is switched to it.
            s.MapData.Levels.Add(new LevelData { Name = "b", Bounds = s.LevelData.Bounds });
            s.Level = "b";
            h.MoveTo(40, 180, 3);
            // At x=40, the entities at 760 and 800 are far beyond 100 + 50 px, yet they stay, so
            // nothing unloads once the session names another room.
            Assert.Equal("760,800,1000,1000,1400,1500", Here(h));
        }
    }

    /// <summary>
    /// Builds a room with one dream block, sets the dream-dash inventory, moves the player onto the
    /// block for 3 frames and reads the block's private particle array by reflection, returning
    /// each particle's colour in order.
    /// </summary>
    static Color[] Dream(string ctrl, bool dash = true) {
        using Host h = new(P + """
            ,{"name": "EntityStreamingController", "id": 2, "x": 0, "y": 0, "loadRadius": 100},
            {"name": "dreamBlock", "id": 3, "x": 800, "y": 100, "width": 16, "height": 16}
            """ + ctrl, width: 1600);
        h.Level.Session.Inventory.DreamDash = dash;
        h.MoveTo(800, 180, 3);
        object ps = typeof(DreamBlock).GetField("particles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.Level.Entities.OfType<DreamBlock>().Single());
        return ((DreamBlock.DreamParticle[])ps).Select(p => p.Color).ToArray();
    }

    /// <summary>
    /// A pandorasBox dream dash controller with overrideColors switched by the flag and a
    /// two-colour list.
    /// </summary>
    static string Pb(bool on) => $$""",{"name": "pandorasBox/dreamDashController", "id": 4, "x": 0, "y": 0, "overrideColors": {{(on ? "true" : "false")}}, "colors": "ff0000, 00ff00"}""";

    [Fact]
    public void Recolor() => Assert.Equal([Color.Red, new Color(0, 255, 0)], Dream(Pb(true)));

    [Fact]
    public void RecolorRules() {
        // With the override off, or with no controller at all, the particles stay white; without
        // dream dash they are gray even when the override is on.
        Assert.All(Dream(Pb(false)), c => Assert.Equal(Color.White, c));
        Assert.All(Dream(""), c => Assert.Equal(Color.White, c));
        Assert.All(Dream(Pb(true), false), c => Assert.Equal(Color.Gray, c));
    }

    /// <summary>
    /// A trigger strip 16 px wide and 180 px tall at x, whose id equals x so several triggers in
    /// one room stay distinct; o is the fade-out in seconds, with a 0.5 s fade-in and progress 3
    /// for the new track.
    /// </summary>
    static string M(int x, string track, int o = 1) => $$"""{"name": "FadingMusicToggleTrigger", "id": {{x}}, "x": {{x}}, "y": 0, "width": 16, "height": 180, "track": "{{track}}", "fadeOutTime": {{o}}, "fadeInTime": 0.5, "progress": 3}""";
    /// <summary>
    /// With on set, the room's music is event:/a; without it, no music is playing when the trigger
    /// is entered.
    /// </summary>
    static Host Music(string triggers, bool on = true) => new(P, triggers, extra: on ? "\"music\": \"event:/a\"," : "");
    /// <summary>
    /// Read fresh on every use, so a comparison against an instance saved earlier shows whether the
    /// track was replaced.
    /// </summary>
    static FMOD.Studio.EventInstance Mu => Audio.CurrentMusicEventInstance;

    [Fact]
    public void MusicFade() {
        using Host h = Music(M(100, "event:/b"));
        // The player carries a 0.5 time rate.
        h.Player.Add(new TimeRateModifier(0.5f));
        var a = Mu;
        // After 31 frames the volume is 0.5, halfway through the 1 s fade-out at 60 frames per
        // second, so the fade runs on real time rather than on the halved rate; the old instance
        // is still current.
        h.MoveTo(108, 180, 31);
        Assert.Equal(0.5, a.Volume, 0.02);
        Assert.Same(a, Mu);
        // At 76 frames the old track has ended at 60, and event:/b started with progress 3; 16
        // frames into its 0.5 s fade-in, its volume is about 0.53.
        h.Frames(45);
        Assert.Equal(("event:/b", 3), (Mu.Path, Mu.Progress));
        Assert.InRange(Mu.Volume, 0.3, 0.7);
        // 30 more frames finish the fade-in, and the session records the new track so it survives
        // a reload.
        h.Frames(30);
        Assert.Equal(1f, Mu.Volume);
        Assert.Equal("event:/b", h.Level.Session.Audio.Music.Event);
    }

    [Fact]
    public void FaderSwitches() {
        // Three triggers: one for the track already playing, one for event:/b with zero fade-out,
        // and one with an empty track.
        using (Host h = Music(M(100, "event:/a") + "," + M(200, "event:/b", 0) + "," + M(300, ""))) {
            var a = Mu;
            // Entering a trigger for the track already playing leaves its volume at 1, with no
            // fade.
            h.MoveTo(108, 180, 5);
            Assert.Equal(1f, a.Volume);
            // A zero fade-out switches to event:/b at once.
            h.MoveTo(208, 180);
            Assert.Equal("event:/b", Mu.Path);
            h.Frames(40);
            Assert.Equal(1f, Mu.Volume);
            // The empty track fades the music out over 1 s and then stops it, leaving neither a
            // current instance nor a session music event.
            h.MoveTo(308, 180, 70);
            Assert.Null(Mu);
            Assert.Null(h.Level.Session.Audio.Music.Event);
        }
        using Host n = Music(M(100, "event:/b"), false);
        n.MoveTo(108, 180);
        Assert.Equal("event:/b", Mu.Path);
    }

    [Fact]
    public void FaderFlow() {
        using (Host h = Music(M(100, "event:/a") + "," + M(200, "event:/b"))) {
            var a = Mu;
            // Entering b starts fading a; returning to a's trigger 31 frames later puts a back to
            // full volume and keeps the same instance.
            h.MoveTo(208, 180, 31);
            h.MoveTo(108, 180, 30);
            Assert.Equal((a, 1f), (Mu, a.Volume));
            h.MoveTo(208, 180, 31);
            // Leaving the level mid-fade restores the faded instance to volume 1.
            h.Level.Exit(LevelExit.Mode.SaveAndQuit);
            Assert.Equal(1f, a.Volume);
        }
        using Host g = Music(M(200, "event:/b"));
        var m = Mu;
        g.MoveTo(208, 180, 31);
        Session s = g.Level.Session;
        s.MapData.Levels.Add(new LevelData { Name = "b", Bounds = s.LevelData.Bounds });
        // A room transition does not stop the fade: 31 + 10 frames into the 1 s fade-out gives 1 −
        // 41/60 ≈ 0.32.
        g.Level.TransitionTo("b");
        g.Frames(10);
        Assert.InRange(m.Volume, 0.3, 0.36);
        // Disposing the host before the using block ends restores the volume, which shows teardown
        // does the reset.
        g.Dispose();
        Assert.Equal(1f, m.Volume);
    }

    /// <summary>
    /// A ProximityBonfire at x=200 whose lightVolume is 2, with extra attributes spliced in.
    /// </summary>
    static string F(string more) => P + $$""",{"name": "ProximityBonfire", "id": 2, "x": 200, "y": 180, "lightVolume": 2, {{more}}}""";
    static Bonfire B(Host h) => h.Level.Entities.OfType<Bonfire>().Single();
    static CinematicText T(Host h) => h.Level.Entities.OfType<CinematicText>().Single();

    [Fact]
    public void Bonfire() {
        using Host h = new(F("\"text\": \"Warm\""));
        // One frame lets the ProximityBonfire add its Bonfire and CinematicText to the level.
        h.Frames();
        CinematicText t = T(h);
        Assert.Equal((Celeste.Bonfire.Mode.Unlit, false), (B(h).CurrentMode, t.Entered));
        int n = Audio.Played.Count;
        h.MoveTo(200, 180);
        Assert.Equal(Celeste.Bonfire.Mode.Lit, B(h).CurrentMode);
        Assert.True(h.Level.Session.GetFlag("proximitybonfire_a:2"));
        // Lighting plays campfire_start at the lightVolume of 2 and sets the default flag, built
        // as proximitybonfire_<room>:<id>.
        Assert.Equal(("event:/env/local/campfire_start", 2f), Audio.Played.Skip(n).Select(e => (e.Path, e.Volume)).Single());
        // A plain Audio.Play of the same event gives volume 1, so the 2 comes from the bonfire.
        Assert.Equal(1f, Audio.Play("event:/env/local/campfire_start", default).Volume);
        h.MoveTo(40, 180, 12);
        // After 12 frames away the text is still fully shown (DisappearPercent 1), but it has
        // typed fewer than its 4 characters.
        Assert.Equal((1f, true), (t.DisappearPercent, t.FinalStringLen < 4));
        h.MoveTo(200, 180, 30);
        // 30 frames nearby type the whole "Warm" and leave the text at Y 148.
        Assert.Equal(("Warm", 4, 1f, 148f), (t.Str, t.FinalStringLen, t.DisappearPercent, t.Y));
        h.MoveTo(40, 180, 9);
        // 9 frames away take DisappearPercent down to 0.75 and move the text only 0.59 px toward
        // 152.
        Assert.Equal(0.75, t.DisappearPercent, 0.01);
        Assert.Equal(148.59, t.Y, 0.05);
        h.Frames(30);
        // 30 more frames hide the text fully and leave it 4 px lower, at 152.
        Assert.Equal((0f, 152f), (t.DisappearPercent, t.Y));
        // Removing the ProximityBonfire removes its Bonfire and text on the next frame.
        h.Level.Entities.OfType<ProximityBonfire>().Single().RemoveSelf();
        h.Frames();
        Assert.DoesNotContain(h.Level.Entities, e => e is Celeste.Bonfire or CinematicText);
    }

    [Fact]
    public void BonfireCases() {
        using Host h = new(F("\"startMode\": \"Smoking\", \"flag\": \"f\", \"textDialogID\": \"menu_pause_resume\""));
        h.Frames();
        // While smoking, the bonfire's light and bloom stay at alpha 0.
        Assert.Equal((Celeste.Bonfire.Mode.Smoking, 0f, 0f), (B(h).CurrentMode, B(h).Get<VertexLight>().Alpha, B(h).Get<BloomPoint>().Alpha));
        h.MoveTo(200, 180);
        // A custom flag replaces the default proximitybonfire flag.
        Assert.True(h.Level.Session.GetFlag("f"));
        Assert.Equal(1f, B(h).Get<BloomPoint>().Alpha);
        int n = Audio.Played.Count;
        // Once the flag is set, a reload starts the bonfire already lit, and no sound is played.
        h.Level.Reload();
        h.Frames();
        Assert.Equal((Celeste.Bonfire.Mode.Lit, n), (B(h).CurrentMode, Audio.Played.Count));
        CinematicText t = T(h);
        // textDialogID resolves through the dialog table to "Resume", and the text starts hidden.
        Assert.Equal(("Resume", 0f), (t.Str, t.DisappearPercent));
        h.MoveTo(200, 180, 40);
        Assert.Equal((1f, 6), (t.DisappearPercent, t.FinalStringLen));
    }

    static Host Titles(string sid, int speed = 16) {
        // FemtoHelper CinematicText using dialog menu_pause_resume, which types the 6 characters
        // of "Resume" at the given speed when its tag is activated.
        string X(string tag) => $$"""{"name": "FemtoHelper/CinematicText", "id": 3, "x": 0, "y": 0, "dialogID": "menu_pause_resume", "activationTag": "{{tag}}", "speed": {{speed}}}""";
        // A 16 px activation strip at x, with id x so the two triggers stay distinct.
        string Tr(int x, string tag) => $$"""{"name": "FemtoHelper/CinematicTextTrigger", "id": {{x}}, "x": {{x}}, "y": 0, "width": 16, "height": 180, "activationTag": "{{tag}}"}""";
        // Texts a and b are shown by triggers at x=100 and x=200, and sid decides whether the
        // MountTin rules apply.
        return new(P + "," + X("a") + "," + X("b"), Tr(100, "a") + "," + Tr(200, "b"), sid);
    }

    static CinematicText Tx(Host h, string tag) => h.Level.Entities.OfType<CinematicText>().Single(t => t.ActivationTag == tag);

    [Fact]
    public void AreaTitles() {
        using Host h = Titles(S);
        CinematicText a = Tx(h, "a");
        // Under S, the text is made retriggerable.
        Assert.True(a.Retriggerable);
        h.MoveTo(108, 180, 40);
        Assert.Equal((true, null, 6), (a.Finished, a.ActualSequence, a.FinalStringLen));
        // Entering area a sets a seen flag, which stays, and a here flag, which is cleared when
        // the player enters another area.
        Assert.Equal(["MountTin_areaSeen_a", "MountTin_areaHere_a"], h.Level.Session.Flags);
        h.MoveTo(208, 180, 40);
        Assert.Equal(["MountTin_areaHere_b", "MountTin_areaSeen_a", "MountTin_areaSeen_b"], h.Level.Session.Flags.Order());
        h.MoveTo(108, 180, 31);
        // Returning to an area already seen does not retype it: a stays finished at full length,
        // and its DisappearPercent follows the values asserted over the next 360 frames.
        Assert.Equal((true, 6), (a.Finished, a.FinalStringLen));
        Assert.InRange(a.DisappearPercent, 0.25, 0.35);
        h.Frames(150);
        Assert.Equal(0.597, a.DisappearPercent, 0.001);
        h.Frames(150);
        Assert.InRange(a.DisappearPercent, 0.1, 0.5);
        h.Frames(60);
        // By the end the text is back to not entered, with nothing typed and DisappearPercent 1.
        Assert.Equal((false, false, 0, 1f), (a.Entered, a.Finished, a.FinalStringLen, a.DisappearPercent));
        h.MoveTo(208, 180, 2);
        h.MoveTo(108, 180, 2);
        // After that reset, another visit starts a again.
        Assert.Equal(6, a.FinalStringLen);
    }

    [Fact]
    public void AreaTitleRules() {
        // Speed 4 makes typing slow enough to interrupt.
        using (Host h = Titles(S, 4)) {
            CinematicText a = Tx(h, "a"), b = Tx(h, "b");
            h.MoveTo(108, 180, 2);
            h.MoveTo(208, 180, 2);
            h.MoveTo(108, 180, 2);
            // Leaving a and coming back within 2 frames each time leaves a unfinished, still
            // running its sequence and fully shown.
            Assert.Equal((false, 1f), (a.Finished, a.DisappearPercent));
            Assert.NotNull(a.ActualSequence);
            h.Frames(100);
            h.MoveTo(208, 180, 100);
            Assert.Equal(0.597, b.DisappearPercent, 0.001);
            h.MoveTo(108, 180, 70);
            // 70 frames in another area send b back to not entered.
            Assert.Equal((false, 1f), (b.Entered, b.DisappearPercent));
        }
        using Host o = Titles("test/map");
        CinematicText c = Tx(o, "a");
        o.MoveTo(108, 180, 40);
        o.MoveTo(208, 180, 2);
        o.MoveTo(108, 180, 5);
        // On another map the text is not retriggerable: once finished it starts no new sequence on
        // re-entry, and no area flags are set.
        Assert.Equal((false, true, null, 1f), (c.Retriggerable, c.Finished, c.ActualSequence, c.DisappearPercent));
        Assert.Empty(o.Level.Session.Flags);
    }

    [Fact]
    public void Wind() {
        string w = "\"ambience\": \"event:/w\",";
        using (Host h = new(P, sid: S, extra: w)) {
            var a = Audio.CurrentAmbienceEventInstance;
            h.Frames();
            // Under S the room's ambience is lowered to 0.6 after one frame.
            Assert.Equal(0.6f, a.Volume);
            h.Level.Exit(LevelExit.Mode.SaveAndQuit);
            // Both exiting the level and disposing the host put the ambience back to 1.
            Assert.Equal(1f, a.Volume);
        }
        using (Host h = new(P, sid: S, extra: w)) {
            var a = Audio.CurrentAmbienceEventInstance;
            h.Frames();
            h.Dispose();
            Assert.Equal(1f, a.Volume);
        }
        using Host g = new(P, extra: w);
        var b = Audio.CurrentAmbienceEventInstance;
        // On another map the ambience volume is left alone, so a manually set 0.3 survives the
        // exit.
        b.setVolume(0.3f);
        g.Frames();
        g.Level.Exit(LevelExit.Mode.SaveAndQuit);
        Assert.Equal(0.3f, b.Volume);
    }

    [Theory]
    [InlineData(S, true)]
    [InlineData("test/map", false)]
    public void Debris(string sid, bool shown) {
        using Host h = new(P + """,{"name": "floatingDebris", "id": 2, "x": 900, "y": 60}""", sid: sid, width: 1200);
        h.Frames();
        // Floating debris is visible only on the MountTin map.
        Assert.Equal(shown, h.Level.Entities.OfType<FloatingDebris>().Single().Visible);
    }
}
