// Covers galtatec's game speedup, alternating and crazy wind triggers and the rising blizzard.
using System;
using System.Linq;
using System.Text.Json;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Tests;

public class TriggerTests {
    const string P = """{"name": "player", "id": 1, "x": 40, "y": 180}""";
    const string G = """, {"name": "goldenBerry", "id": 2, "x": 200, "y": 174}""";
    const string Alt = """{"name": "GarviDex/welmemex/GlobalAlternatingWindTrigger", "id": 5, "x": 0, "y": 150, "width": 100, "height": 40}""";
    const string Left = """{"name": "GarviDex/welmemex/LeftCrazyWindTrigger", "id": 6, "x": 200, "y": 150, "width": 100, "height": 40}""";

    /// <summary>
    /// A RisingBlizzardTrigger 50×80 at x with one node 25 px right, followed by the extra
    /// attributes.
    /// </summary>
    static string Bz(int x, string attrs)
        => $$"""{"name": "GarviDex/welmemex/RisingBlizzardTrigger", "id": {{x}}, "x": {{x}}, "y": 100, "width": 50, "height": 80, "nodes": [[{{x + 25}}, 100]]{{attrs}}}""";

    /// <summary>
    /// Builds and loads a level directly from map JSON with two foreground backdrops, the first
    /// tagged blizzard, and makes it the engine's scene.
    /// </summary>
    static Level L(string entities, string triggers) {
        Level l = new(new Session(MapData.Parse(JsonDocument.Parse($$"""
            {"sid": "t", "foregrounds": [{"tag": "blizzard"}, {"tag": "x"}], "rooms": [{"name": "a", "x": 0, "y": 0,
              "width": 640, "height": 180, "entities": [{{entities}}], "triggers": [{{triggers}}]}]}
            """).RootElement)));
        Engine.Scene = l;
        l.LoadLevel(Player.IntroTypes.None, true);
        return l;
    }

    /// <summary>
    /// Teleports the player and advances the engine by whole frames.
    /// </summary>
    static Player Mv(Level l, float x, float y, int frames = 1) {
        Player p = l.Tracker.GetEntity<Player>();
        p.Position = new(x, y);
        for (int i = 0; i < frames; i++)
            Engine.Frame();
        return p;
    }

    /// <summary>
    /// Found by type name, since RisingBlizzard is not referenced as a type here.
    /// </summary>
    static Entity[] B(Level l) => l.Entities.Where(e => e.GetType().Name == "RisingBlizzard").ToArray();

    /// <summary>
    /// Alpha of the blizzard-tagged backdrop.
    /// </summary>
    static float A(Level l) => ((Parallax)l.Foreground.Backdrops[0]).Alpha;

    [Fact]
    public void Speedup() {
        using Host h = new(P, """{"name": "DrasarioDoesThingsForOthersThisTime/welmemex/GameSpeedupTrigger", "id": 2, "x": 0, "y": 150, "width": 100, "height": 40, "waitTime": 3, "speedFactor": 2}""");
        try {
            foreach (Action stop in new Action[] { () => h.MoveTo(41, 180, 0), () => Input.MoveY = 0, () => h.MoveTo(200, 180, 0) }) {
                Input.MoveY = -1;
                // With up held in the trigger, the 3 s wait is 180 frames: at 175 the rate is
                // still 1, and by 185 it is 2.
                h.Frames(175);
                Assert.Equal(1f, Engine.TimeRate);
                h.Frames(10);
                Assert.Equal(2f, Engine.TimeRate);
                // Each of these ends the speedup within 2 frames: a 1 px move, releasing up, or
                // leaving the trigger.
                stop();
                h.Frames(2);
                Assert.Equal(1f, Engine.TimeRate);
            }
        } finally {
            // Engine.TimeRate is static, so it is reset even after a failed assert.
            Engine.TimeRate = 1f;
        }
    }

    [Fact]
    public void AlternatingWind() {
        using Host h = new("""{"name": "player", "id": 1, "x": 150, "y": 180}""", Alt);
        WindController w = h.Level.Entities.FindFirst<WindController>();
        h.Frames(60);
        // Outside the trigger, the wind stays at 0.
        Assert.Equal(0f, w.targetSpeed.X);
        h.MoveTo(40, 180, 30);
        // Inside the trigger, the wind cycles −400, 0, 400, 0 every 150 frames, both as the target
        // and as the level's wind.
        foreach (int v in new[] { -400, 0, 400, 0, -400 }) {
            Assert.Equal(v, w.targetSpeed.X);
            Assert.Equal(v, h.Level.Wind.X);
            h.Frames(150);
        }
    }

    [Fact]
    public void CrazyWind() {
        using Host h = new(P, Left.Replace("200", "0"), extra: "\"ambience\": \"event:/a\",");
        h.Frames(90);
        WindController w = h.Level.Entities.FindFirst<WindController>();
        // The wind controller's coroutine is cleared, and the wind is held at −1000 with the
        // ambience wind parameter at 1.
        Assert.Null(w.coroutine);
        Assert.Equal((-1000f, -1000f), (w.targetSpeed.X, h.Level.Wind.X));
        Assert.Equal(1f, Audio.CurrentAmbienceEventInstance.Parameters["wind"]);
    }

    [Fact]
    public void CrazyWindTakesOver() {
        using Host h = new(P, Alt + ", " + Left, extra: "\"ambience\": \"event:/a\",");
        var wind = Audio.CurrentAmbienceEventInstance.Parameters;
        WindController w = h.Level.Entities.FindFirst<WindController>();
        h.Frames(30);
        Assert.Equal((-400f, 0f), (w.targetSpeed.X, wind["wind"]));
        // Entering the crazy trigger stops the alternating pattern and replaces it.
        h.MoveTo(250, 180, 600);
        Assert.Null(w.coroutine);
        Assert.Equal((-1000f, 1f), (w.targetSpeed.X, wind["wind"]));
    }

    [Fact]
    public void Blizzard() {
        using Host h = new("");
        Level l = L(P + G, Bz(400, """, "enableFlag": "bz", "fadeDuration": 1"""));
        // The blizzard backdrop starts hidden at alpha 0.
        Assert.Equal([0f, 1f], l.Foreground.Backdrops.Select(b => b.Alpha));
        Mv(l, 420, 180);
        // Without the golden berry, entering the trigger spawns nothing and the trigger remains.
        Assert.Empty(B(l));
        Assert.Single(l.Tracker.GetEntities<Trigger>());
        // A stop at x=200 picks up the berry.
        Mv(l, 200, 180);
        Mv(l, 420, 180);
        Entity b = B(l)[0];
        // The blizzard spawns at (−10, 196), the flag is set and the trigger is removed.
        Assert.Equal((-10f, 196f), (b.X, b.Y));
        Assert.True(l.Session.GetFlag("bz"));
        Assert.Empty(l.Tracker.GetEntities<Trigger>());
        h.Frames(30);
        // In 30 frames it moves 270 px right and 15 px up, i.e. 9 px and 0.5 px per frame.
        Assert.Equal((260f, 181f), (b.X, b.Y));
        Assert.InRange(A(l), .4f, .6f);
        // fadeDuration 1 brings the backdrop to about half in 30 frames and to full by 63.
        h.Frames(33);
        Assert.Equal([1f, 1f], l.Foreground.Backdrops.Select(b => b.Alpha));
    }

    /// <summary>
    /// Counts draw calls for one frame after the blizzard appears.
    /// </summary>
    static int BlizzardFrameDraws(int horizontalSpeed) {
        Level l = L(P + G, Bz(400, $$""", "HorizontalSpeed": {{horizontalSpeed}}"""));
        Mv(l, 200, 180);
        Mv(l, 420, 180, 2);
        int c = Draw.Calls;
        Engine.Frame();
        return Draw.Calls - c;
    }

    [Fact]
    public void BlizzardStillSnowDraws() {
        using Host h = new("");
        // The horizontal speed does not change how many draw calls a frame makes.
        Assert.Equal(BlizzardFrameDraws(-1200), BlizzardFrameDraws(0));
    }

    /// <summary>
    /// Picks up the berry and then enters a trigger with RisingSpeed −300.
    /// </summary>
    static Level Rise(out Player p) {
        Level l = L(P + G, Bz(400, """, "RisingSpeed": -300"""));
        p = Mv(l, 200, 180);
        Mv(l, 420, 180);
        return l;
    }

    [Fact]
    public void BlizzardTouch() {
        using Host h = new("");
        Level l = Rise(out Player p);
        Entity b = B(l)[0];
        Strawberry s = l.Entities.OfType<Strawberry>().Single();
        Vector2 to = p.Center + new Vector2(0, -40);
        h.Frames(18);
        // After 18 frames the berry is no longer among the followers and is not yet at its target
        // point.
        Assert.Empty(p.Leader.Followers);
        Assert.True(Vector2.Distance(s.Position, to) > 5);
        Mv(l, 420, 300, 20);
        // The berry settles exactly 40 px above where the player's centre was before the player
        // was moved away.
        Assert.True(Vector2.Distance(s.Position, to) < .01f);
        Assert.True(b.Y > 130);
        h.Frames(90);
        Assert.NotNull(b.Scene);
        h.Frames(10);
        // The blizzard leaves the scene between 90 and 100 frames later, and the player survives.
        Assert.Null(b.Scene);
        Assert.False(p.Dead);
        Rise(out p);
        // Without a follower, the same blizzard kills the player within 20 frames.
        p.Leader.Followers.Clear();
        h.Frames(20);
        Assert.True(p.Dead);
    }

    [Fact]
    public void BlizzardInvincible() {
        using Host h = new("");
        SaveData.Instance.Assists.Invincible = true;
        try {
            Level l = Rise(out Player p);
            Entity b = B(l)[0];
            p.Dashes = 0;
            h.Frames(15);
            // With invincibility, touching the blizzard bounces the player up at 200, refills one
            // dash and plays the assist sound.
            Assert.Equal((-200f, 1), (p.Speed.Y, p.Dashes));
            Assert.Equal("event:/game/general/assist_screenbottom", Audio.Played.Last().Path);
            h.Frames(26);
            Assert.Equal(174f, b.Y);
            h.Frames(10);
            // The blizzard then rises past 170 while the berry keeps following and the player
            // lives.
            Assert.True(b.Y < 170);
            Assert.Single(p.Leader.Followers);
            Assert.False(p.Dead);
        } finally {
            // SaveData is replaced so the invincible assist does not carry over.
            SaveData.Instance = new();
        }
    }

    [Fact]
    public void BlizzardAfterRespawn() {
        using Host h = new("");
        Level l = L("""{"name": "player", "id": 1, "x": 420, "y": 120}, {"name": "goldenBerry", "id": 2, "x": 420, "y": 114}""", Bz(400, """, "RisingSpeed": -300"""));
        Trigger t = l.Tracker.GetEntity<Trigger>();
        // The trigger is disabled for the first frame, so a player spawning inside it only
        // activates it on the next frame.
        t.Collidable = false;
        h.Frames();
        t.Collidable = true;
        h.Frames(61);
        Entity b = B(l)[0];
        Assert.Equal(164f, b.Y, .01);
        h.Frames(60);
        // From 164 to 152 in 60 frames is a rise of 0.2 px per frame while the player stands
        // still.
        Assert.Equal(152f, b.Y);
        Mv(l, 421, 120, 3);
        // Moving 1 px makes it rise faster at once.
        Assert.True(b.Y < 150);
    }

    [Fact]
    public void SecondTriggerAndDefaultFade() {
        using Host h = new("");
        Level l = L(P + G, Bz(400, """, "RisingSpeed": 0""") + ", " + Bz(300, """, "RisingSpeed": -600, "fadeDuration": 1, "HorizontalSpeed": 600, "enableFlag": "two" """));
        Mv(l, 200, 180);
        Mv(l, 420, 180);
        Mv(l, 320, 180);
        // The second trigger adjusts the existing blizzard instead of adding a second one.
        Entity b = Assert.Single(B(l));
        LavaRect r = b.Get<LavaRect>();
        float x = r.bubbles[0].Position.X;
        h.Frames();
        // 600 px/s moves the bubbles 10 px per frame, wrapping at 700.
        Assert.Equal((x + 10) % 700, r.bubbles[0].Position.X, .01);
        Assert.Equal(196f, b.Y);
        Assert.True(l.Session.GetFlag("two"));
        Assert.Empty(l.Tracker.GetEntities<Trigger>());
        h.Frames(900);
        // The fade takes about 1800 frames, half at 900, not the second trigger's 1 s
        // fadeDuration.
        Assert.InRange(A(l), .45f, .55f);
        h.Frames(920);
        Assert.Equal(1f, A(l));
    }
}
