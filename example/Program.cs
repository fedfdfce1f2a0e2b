// The start: does the mod loader's part and no more. Loads the mods, loads the map file named on
// the command line, plays its steps printing what a player would notice, unloads the mods.
using System;
using System.Collections.Generic;
using System.IO;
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

// The four mod assemblies are loaded in this order and unloaded in reverse at the end, so the mod
// loaded last is the first one taken out.
Assembly[] mods = [typeof(CinematicText).Assembly, typeof(DreamDashController).Assembly,
    typeof(galtatecModule).Assembly, typeof(ExtrasModule).Assembly];
foreach (Assembly mod in mods)
    Everest.Loader.LoadMod(mod);

// The first command-line argument is the map file. The same JSON supplies the rooms to
// MapData.Parse and the steps played below. A missing argument or a missing file ends the run with
// an exception.
JsonElement map = JsonDocument.Parse(File.ReadAllText(args[0])).RootElement;
Level level = new Level(new Session(MapData.Parse(map)));
Engine.Scene = level;
// This loads the session's current room, which is the first room in the file.
level.LoadLevel(Player.IntroTypes.None, true);
Console.WriteLine("loaded: " + Describe());

// Within a step the keys act in a fixed order: room change, move, vertical input, dash, death,
// pause and menu press, and the frames run last. So a press can reach a menu opened by a pause in
// the same step or in an earlier one.
foreach (JsonElement step in map.GetProperty("steps").EnumerateArray()) {
    Player player = level.Tracker.GetEntity<Player>();
    if (step.TryGetProperty("room", out JsonElement room))
        level.TransitionTo(room.GetString());
    if (step.TryGetProperty("to", out JsonElement to) && player != null)
        player.Position = new Vector2(level.Bounds.Left + to[0].GetSingle(), level.Bounds.Top + to[1].GetSingle());
    if (step.TryGetProperty("moveY", out JsonElement moveY))
        Input.MoveY = moveY.GetInt32();
    if (step.TryGetProperty("dash", out _))
        player?.DashBegin();
    if (step.TryGetProperty("die", out _))
        player?.Die(Vector2.Zero);
    if (step.TryGetProperty("pause", out _))
        level.Pause();
    if (step.TryGetProperty("press", out JsonElement press)) {
        // The label must exactly match the text Dialog.Clean gave the button. If nothing matches,
        // or the button is disabled, the press does nothing.
        TextMenu.Button button = level.PauseMenu?.Items.OfType<TextMenu.Button>().FirstOrDefault(b => b.Label == press.GetString());
        if (button != null && !button.Disabled)
            button.OnPressed();
    }
    // A step without frames still advances one frame, so every printed line follows at least one
    // update.
    int frames = step.TryGetProperty("frames", out JsonElement count) ? count.GetInt32() : 1;
    for (int i = 0; i < frames; i++)
        Engine.Frame();
    Console.WriteLine(step.GetRawText() + " -> " + Describe());
}

foreach (Assembly mod in mods.Reverse())
    Everest.Loader.UnloadMod(mod);

string Describe() {
    // After save and quit the scene is the LevelExit, so only the exit mode and the death count
    // are left to report.
    if (Engine.Scene is LevelExit exit)
        return $"left the level ({exit.ExitMode}) | deaths {level.Session.Deaths}";
    Player player = level.Tracker.GetEntity<Player>();
    List<string> parts = [
        "room " + level.Session.Level,
        player == null ? "no player" : $"player ({player.X - level.Bounds.Left}, {player.Y - level.Bounds.Top})" + (player.Dead ? " dead" : ""),
        $"deaths {level.Session.Deaths}",
        $"time x{Engine.TimeRate}",
        $"wind {level.Wind.X}",
        "music " + Track(Audio.CurrentMusicEventInstance),
        "ambience " + Track(Audio.CurrentAmbienceEventInstance),
        "flags [" + string.Join(", ", level.Session.Flags) + "]",
        "entities [" + string.Join(", ", level.Entities.GroupBy(e => e.GetType().Name).Select(g => $"{g.Key} {g.Count()}")) + "]",
    ];
    if (level.PauseMenu != null)
        parts.Add("menu [" + string.Join(", ", level.PauseMenu.Items.OfType<TextMenu.Button>().Select(b => b.Label + (b.Disabled ? " (disabled)" : ""))) + "]");
    return string.Join(" | ", parts);
}

// Volume is printed with at most two decimals, so 1 shows as 1 and 0.456 as 0.46.
static string Track(FMOD.Studio.EventInstance instance) => instance == null ? "none" : $"{instance.Path} @{instance.Volume:0.##}";
