// Loads the mods as the example does, builds a level from map JSON and runs its frames.
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.FemtoHelper.Entities;
using Celeste.Mod.galtatec;
using Celeste.Mod.MountTin;
using Celeste.Mod.PandorasBox;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Each instance loads all four mod assemblies into Everest, builds a one-room level from JSON and
/// makes it Engine.Scene; Dispose unloads the mods in reverse order.
/// </summary>
public sealed class Host : IDisposable {
    public static readonly Assembly[] Mods = [typeof(CinematicText).Assembly, typeof(DreamDashController).Assembly,
        typeof(galtatecModule).Assembly, typeof(ExtrasModule).Assembly];

    public readonly Level Level;

    // entities and triggers are JSON array items of the one room, 320 x 180 unless given.
    public Host(string entities, string triggers = "", string sid = "test/map", int width = 320, int height = 180, string extra = "") {
        foreach (Assembly mod in Mods)
            Everest.Loader.LoadMod(mod);
        // A fresh SaveData for each Host keeps death totals from earlier tests out of assertions
        // such as TotalDeaths.
        SaveData.Instance = new SaveData();
        Audio.CurrentMusicEventInstance = Audio.CurrentAmbienceEventInstance = null;
        // extra is spliced in just before "entities", so when it is given it must end with a
        // comma, since the template adds none.
        Level = new Level(new Session(MapData.Parse(JsonDocument.Parse($$"""
            {"sid": "{{sid}}", "rooms": [{"name": "a", "x": 0, "y": 0, "width": {{width}}, "height": {{height}}, {{extra}}
              "entities": [{{entities}}], "triggers": [{{triggers}}]}]}
            """).RootElement)));
        Engine.Scene = Level;
        Level.LoadLevel(Player.IntroTypes.None, true);
    }

    public Player Player => Level.Tracker.GetEntity<Player>();

    public void Frames(int count = 1) {
        for (int i = 0; i < count; i++)
            Engine.Frame();
    }

    public void MoveTo(float x, float y, int frames = 1) {
        Player.Position = new Vector2(x, y);
        Frames(frames);
    }

    /// <summary>
    /// First throws InvalidOperationException when no button has the label, which is how a missing
    /// button fails a test.
    /// </summary>
    public TextMenu.Button Button(string label) => Level.PauseMenu.Items.OfType<TextMenu.Button>().First(b => b.Label == label);

    /// <summary>
    /// Unloading runs in the reverse of load order; Input.MoveY is a static member, so it is reset
    /// here to keep one test's input out of the next.
    /// </summary>
    public void Dispose() {
        foreach (Assembly mod in Mods.Reverse())
            Everest.Loader.UnloadMod(mod);
        Input.MoveY = 0;
    }
}
