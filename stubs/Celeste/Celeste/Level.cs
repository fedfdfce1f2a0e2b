// Stand-in for the game's level: loads a room of the JSON map through the mod loader's events and
// entity loaders, runs frames with the time rate, follows the player with the camera, pauses with
// the stock pause menu, changes room, respawns after a death and exits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public class Level : Scene {
    public delegate Entity EntityLoader(Level level, LevelData levelData, Vector2 offset, EntityData entityData);

    public static readonly Dictionary<string, EntityLoader> EntityLoaders = new();

    public Session Session;
    public Camera Camera = new();
    public BackdropRenderer Foreground = new();
    public Vector2 Wind;
    // The pause menu while it is open.
    public TextMenu PauseMenu;

    public Level(Session session) {
        Session = session;
        foreach (string[] tags in session.MapData.Foregrounds)
            Foreground.Backdrops.Add(new Parallax { Tags = new HashSet<string>(tags) });
    }

    public Rectangle Bounds => Session.LevelData.Bounds;

    public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
        LevelData data = Session.LevelData;
        Vector2 offset = new Vector2(data.Bounds.Left, data.Bounds.Top);
        Session.Audio.Music.Event = data.Music ?? Session.Audio.Music.Event;
        Session.Audio.Ambience.Event = data.Ambience ?? Session.Audio.Ambience.Event;
        Session.Audio.Apply();
        foreach (EntityData entity in data.Entities.Concat(data.Triggers)) {
            if (Session.DoNotLoad.Contains(new EntityID(data.Name, entity.ID)) || Everest.Events.Level.LoadEntity(this, data, offset, entity))
                continue;
            if (entity.Name == "player") {
                Vector2 spawn = Session.RespawnPoint is Vector2 respawn && data.Bounds.Contains((int)respawn.X, (int)respawn.Y)
                    ? respawn : entity.Position + offset;
                Add(new Player(spawn));
            } else if (EntityLoaders.TryGetValue(entity.Name, out EntityLoader loader)) {
                Add(loader(this, data, offset, entity));
            } else if (LoadVanilla(entity, offset) is Entity vanilla) {
                Add(vanilla);
            } else {
                Logger.Log(LogLevel.Warn, "Level", $"room {data.Name}: no loader for '{entity.Name}'");
            }
        }
        Everest.Events.Level.LoadLevel(this, playerIntro, isFromLoader);
        Entities.UpdateLists();
        UpdateCamera();
    }

    private static Entity LoadVanilla(EntityData entity, Vector2 offset) => entity.Name switch {
        "goldenBerry" => new Strawberry(entity, offset, true),
        "jumpThru" => new JumpthruPlatform(entity, offset),
        "spring" => new Spring(entity, offset, Spring.Orientations.Floor),
        "wallSpringLeft" => new Spring(entity, offset, Spring.Orientations.WallLeft),
        "wallSpringRight" => new Spring(entity, offset, Spring.Orientations.WallRight),
        "dreamBlock" => new DreamBlock(entity, offset),
        "hanginglamp" => new HangingLamp(entity, offset + entity.Position),
        "floatingDebris" => new FloatingDebris(entity, offset),
        "fallEffects" => new FallEffects(),
        _ => null,
    };

    // Leaves the room: every entity but the Global ones goes, then the room loads anew.
    public void TransitionTo(string room, Player.IntroTypes playerIntro = Player.IntroTypes.Transition) {
        foreach (Entity entity in Entities.ToArray()) {
            if (!entity.TagCheck(Tags.Global))
                Remove(entity);
        }
        Entities.UpdateLists();
        Session.Level = room;
        LoadLevel(playerIntro);
    }

    public void Reload() => TransitionTo(Session.Level, Player.IntroTypes.Respawn);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() {
        Engine.TimeRate = 1f;
        foreach (Entity entity in Entities) {
            foreach (TimeRateModifier modifier in entity.Components.OfType<TimeRateModifier>()) {
                if (modifier.Enabled)
                    Engine.TimeRate *= modifier.Multiplier;
            }
        }
        base.Update();
        UpdateCamera();
    }

    // The gameplay batch is open while entities render.
    public override void Render() {
        GameplayRenderer.Begin();
        base.Render();
        GameplayRenderer.End();
    }

    // 320 x 180, centred on the player, kept inside the room.
    private void UpdateCamera() {
        if (Tracker.GetEntity<Player>() is not Player player)
            return;
        Rectangle bounds = Bounds;
        Camera.Position = new Vector2(
            Math.Max(bounds.Left, Math.Min(player.Center.X - 160f, bounds.Right - 320f)),
            Math.Max(bounds.Top, Math.Min(player.Center.Y - 90f, bounds.Bottom - 180f)));
    }

    public void Pause() {
        // This menu holds only resume, retry and save-and-quit plus whatever mods add, where the
        // game's pause menu also has options and other entries.
        TextMenu menu = new TextMenu();
        menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_resume")).Pressed(Unpause));
        menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_retry")).Pressed(() => {
            Unpause();
            Tracker.GetEntity<Player>()?.Die(Vector2.Zero, true);
        }));
        // This handler is a closure over the menu; the build names its class and method as the
        // game's build does (see the project file).
        menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_savequit")).Pressed(() => {
            menu.Items.Clear();
            Session.Deaths++;
            SaveData.Instance.AddDeath(Session.Area);
            Exit(LevelExit.Mode.SaveAndQuit);
        }));
        Everest.Events.Level.CreatePauseMenuButtons(this, menu, false);
        PauseMenu = menu;
        Paused = true;
    }

    public void Unpause() {
        PauseMenu = null;
        Paused = false;
    }

    public void Exit(LevelExit.Mode mode) {
        Unpause();
        LevelExit exit = new LevelExit(mode, Session);
        Everest.Events.Level.Exit(this, exit, mode, Session, null);
        Engine.Scene = exit;
    }
}

public class LevelExit : Scene {
    /// <summary>
    /// Only SaveAndQuit exists here, while the game's LevelExit.Mode has more values, such as
    /// Completed and GiveUp.
    /// </summary>
    public enum Mode { SaveAndQuit }

    public Mode ExitMode;
    public Session Session;

    public LevelExit(Mode mode, Session session) {
        ExitMode = mode;
        Session = session;
    }
}

public class HiresSnow { }

public static class Tags {
    /// <summary>
    /// These are plain int bit flags, while the game's Tags are BitTag objects.
    /// </summary>
    public const int Global = 1, Persistent = 2, TransitionUpdate = 4, FrozenUpdate = 8, PauseUpdate = 16;
}

// Stand-in for the game's input: the vertical axis, negative for up.
public static class Input {
    /// <summary>
    /// A plain int here, while the game's Input.MoveY is a virtual axis read from the controls.
    /// Here a value that is set stays until a step changes it.
    /// </summary>
    public static int MoveY;
}

public class Backdrop {
    public HashSet<string> Tags;
    public float Alpha = 1f;
}

public class Parallax : Backdrop { }

public class BackdropRenderer {
    public List<Backdrop> Backdrops = new();
}

/// <summary>
/// A plain list of items here, while the game's TextMenu is an entity in the scene that draws
/// itself and handles input.
/// </summary>
public class TextMenu {
    public List<Item> Items = new();

    public TextMenu Add(Item item) {
        Items.Add(item);
        return this;
    }

    public abstract class Item {
        public bool Disabled;
    }

    public class Button : Item {
        public string Label;
        public Action OnPressed;

        public Button(string label) {
            Label = label;
        }

        public Button Pressed(Action onPressed) {
            OnPressed = onPressed;
            return this;
        }
    }
}
