// galtatec's controllers (dash bounce, fall effects, zero deaths, no retry, save & quit here) and both modules' load/unload.
using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.galtatec.Entities;
using Celeste.Mod.SpeedrunTool.SaveLoad;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Tests;

/// <summary>
/// Each test builds its own Host from map JSON, where P puts the player at (40, 180) and E appends
/// more entities; the Host constructor replaces SaveData.Instance, so save-wide death totals start
/// again from zero in each test.
/// </summary>
public class ControllerTests {
    /// <summary>
    /// G and D are entity name prefixes; Z and SQ are the full names of two controllers built from
    /// them.
    /// </summary>
    const string P = """{"name":"player","id":1,"x":40,"y":180}""", G = "GarviDex/welmemex/",
        D = "DrasarioDoesThingsForOthersThisTime/welmemex/", Z = D + "AlwaysZeroDeathsController", SQ = G + "SaveAndQuitController";

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON and fills only {{...}}; the leading
    /// comma lets the result follow P directly. For example, E("fallEffects", 3) gives
    /// ,{"name":"fallEffects","id":3,"x":0,"y":0,"width":32}.
    /// </summary>
    static string E(string n, int id = 2, int x = 0) => $$""",{"name":"{{n}}","id":{{id}},"x":{{x}},"y":0,"width":32}""";

    [Fact]
    public void LoadUnload() {
        using Host h = new(P + E("floatingDebris", 2, 900) + E("fallEffects", 3) + E(D + "DisableFallEffectsController", 4),
            sid: "pelvelio/MountTin/MountTin", width: 960);
        FloatingDebris d = h.Level.Entities.OfType<FloatingDebris>().Single();
        FallEffects f = h.Level.Entities.OfType<FallEffects>().Single();
        // Draw.Calls is a global counter shared by every test, so each count is compared with its
        // value at this point rather than with zero.
        int c = Draw.Calls;
        h.Frames();
        Assert.True(d.Visible);
        // While the mods are loaded and the disabling controller is in the room, the frame must
        // add no draw calls.
        Assert.Equal(c, Draw.Calls);
        // Disposing here unloads the mods before the using declaration disposes the Host again at
        // the end of the method, so Dispose runs twice in this test.
        h.Dispose();
        d.Update();
        f.Render();
        Assert.False(d.Visible);
        // Once the mods are unloaded, one render of the fall effects draws 8 times, the same count
        // per frame that FallEffectsDraw expects.
        Assert.Equal(c + 8, Draw.Calls);
    }

    [Fact]
    public void FallEffectsDraw() {
        using Host h = new(P + E("fallEffects"));
        int c = Draw.Calls;
        h.Frames(2);
        // Two frames at 8 draw calls each give 16.
        Assert.Equal(c + 16, Draw.Calls);
    }

    [Fact]
    public void DashBounce() {
        using Host h = new(P + E(G + "DashBounceDisableController") + E(G + "DashBounceDisableController", 3, 9));
        Level l = h.Level;
        // Two controllers are placed but only one stays in the level, and its X of 9 shows that it
        // is the one with id 3.
        Entity c = Assert.Single(l.Entities.OfType<DashBounceDisableController>());
        Assert.Equal(9, c.X);
        // Both ids are marked as not to be loaded before the reload, yet the same instance must
        // still be there afterwards.
        l.Session.DoNotLoad.UnionWith([new("a", 2), new("a", 3)]);
        l.Reload();
        Assert.Same(c, Assert.Single(l.Entities.OfType<DashBounceDisableController>()));
        Player p = h.Player;
        p.varJumpTimer = .2f;
        p.DashBegin();
        // With the controller present, beginning a dash is expected to zero varJumpTimer and to
        // leave the player with no dashes.
        Assert.Equal(0, p.varJumpTimer);
        Assert.Equal(0, p.Dashes);
        c.RemoveSelf();
        // Monocle applies RemoveSelf the next time the entity lists update, so a frame has to run
        // before the second dash can show the controller gone.
        h.Frames();
        p.varJumpTimer = .2f;
        p.DashBegin();
        Assert.Equal(.2f, p.varJumpTimer);
    }

    /// <summary>
    /// n scales every expected count. With no controller (n = 1), session deaths go 2, 3, 4 and the
    /// save total goes 1, 2; with the controller (n = 0), every count stays at 0.
    /// </summary>
    [Theory]
    [InlineData("", 1)]
    [InlineData(Z, 0)]
    public void ZeroDeaths(string z, int n) {
        using Host h = new(P + (z == "" ? "" : E(z)));
        Session s = h.Level.Session;
        s.Deaths = s.DeathsInCurrentLevel = 2;
        h.Frames();
        Assert.Equal(2 * n, s.Deaths);
        Assert.Equal(2 * n, s.DeathsInCurrentLevel);
        h.Player.Die(Vector2.Zero);
        Assert.Equal(3 * n, s.Deaths);
        Assert.Equal(3 * n, s.DeathsInCurrentLevel);
        Assert.Equal(n, SaveData.Instance.TotalDeaths);
        h.Level.Pause();
        // Save & Quit while alive is expected to count one more death, in both the session and the
        // save, before the scene changes to LevelExit.
        h.Button("Save & Quit").OnPressed();
        Assert.Equal(4 * n, s.Deaths);
        Assert.Equal(2 * n, SaveData.Instance.TotalDeaths);
        Assert.IsType<LevelExit>(Engine.Scene);
    }

    [Fact]
    public void SpeedrunToolLoadState() {
        using Host h = new(P + E(Z));
        Level l = h.Level;
        StateManager m = StateManager.Instance;
        // With the controller present, loading a state must not add the death that StateManager
        // counts for a living player.
        m.LoadState(l);
        Assert.Equal(0, l.Session.Deaths);
        l.Tracker.GetEntity<AlwaysZeroDeathsController>().RemoveSelf();
        h.Frames();
        m.LoadState(l);
        Assert.Equal(1, l.Session.Deaths);
        // A dead player's load counts no death, so Deaths stays at the 1 counted after the
        // controller was removed.
        h.Player.Dead = true;
        m.LoadState(l);
        Assert.Equal(1, l.Session.Deaths);
    }

    /// <summary>
    /// The Host is disposed when this returns, so callers only read state already held by the
    /// returned button.
    /// </summary>
    static TextMenu.Button Retry(string e) {
        using Host h = new(P + e);
        h.Level.Pause();
        return h.Button("Retry");
    }

    [Fact]
    public void NoRetry() {
        Assert.False(Retry("").Disabled);
        Assert.True(Retry(E(D + "NoRetryController")).Disabled);
        TextWriter o = Console.Out;
        StringWriter w = new();
        // This handler removes Retry from the pause menu and adds a button built from the dialog
        // key menu_JalnoTo_SaveAndQuitToMap, so the controllers meet a menu without a Retry
        // button.
        Everest.Events.Level.CreatePauseMenuButtonsHandler drop = (l, m, _) => {
            m.Items.RemoveAll(i => i is TextMenu.Button { Label: "Retry" });
            m.Add(new TextMenu.Button(Dialog.Clean("menu_JalnoTo_SaveAndQuitToMap")));
        };
        // Console output is captured to check the message written when Retry is missing; the
        // finally block restores the writer and removes the handler, so later tests see neither.
        Console.SetOut(w);
        Everest.Events.Level.OnCreatePauseMenuButtons += drop;
        try {
            using Host h = new(P + E(D + "NoRetryController") + E(SQ, 3));
            h.Level.Pause();
            Assert.NotNull(h.Button("Save & Quit to Map Here"));
        } finally {
            Console.SetOut(o);
            Everest.Events.Level.OnCreatePauseMenuButtons -= drop;
        }
        Assert.Contains("[welmemex] couldnt find the retry button!", w.ToString());
    }

    [Fact]
    public void SaveAndQuitHere() {
        using Host h = new(P + E(SQ) + E(SQ, 3, 9));
        Assert.Equal(9, Assert.Single(h.Level.Entities.OfType<SaveAndQuitController>()).X);
        Assert.False(h.Player.JustRespawned);
        Session s = h.Level.Session;
        // Moving the player and running a frame sets the position that Save & Quit Here must
        // record as the respawn point.
        h.MoveTo(60, 180);
        h.Level.Pause();
        h.Button("Save & Quit Here").OnPressed();
        Assert.Equal(new Vector2(60, 180), s.RespawnPoint);
        Assert.True(s.HitCheckpoint);
        Assert.Equal(1, s.DashesAtLevelStart);
        // Quitting here still counts one death, just as the plain Save & Quit does in ZeroDeaths.
        Assert.Equal(1, s.Deaths);
        Assert.IsType<LevelExit>(Engine.Scene);
    }

    /// <summary>
    /// Adds a jump-through at x 30 by rewriting the y in E's JSON to 120, moves the player to the
    /// given y and presses the third pause menu item; the Session returned stays readable after the
    /// Host is disposed.
    /// </summary>
    static (string, Session) SaveQuit(string e, float y) {
        using Host h = new(P + e + E("jumpThru", 5, 30).Replace("\"y\":0", "\"y\":120"));
        h.MoveTo(40, y);
        h.Level.Pause();
        TextMenu.Button b = (TextMenu.Button)h.Level.PauseMenu.Items[2];
        b.OnPressed();
        return (b.Label, h.Level.Session);
    }

    [Fact]
    public void SaveAndQuitCases() {
        // At y 120, the jump-through's y, the third item is Save & Quit Here. At y 100 it is the
        // plain Save & Quit, and no respawn point is set. Without the controller, at y 180, it is
        // also the plain button.
        Assert.Equal("Save & Quit Here", SaveQuit(E(SQ), 120).Item1);
        var (l, s) = SaveQuit(E(SQ), 100);
        Assert.Equal("Save & Quit", l);
        Assert.Null(s.RespawnPoint);
        Assert.Equal("Save & Quit", SaveQuit("", 180).Item1);
    }
}
