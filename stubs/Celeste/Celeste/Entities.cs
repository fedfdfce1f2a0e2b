// Stand-in for the game's entities that the mods and the maps use. Each does the plain part its
// callers rely on; the art and sound are not here.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

// A berry the player picks up by touching it; it then follows the player.
public class Strawberry : Entity {
    public bool Golden;
    public bool ReturnHomeWhenLost = true;
    public Follower Follower = new();

    public Strawberry(EntityData data, Vector2 offset, bool golden) : base(data.Position + offset) {
        Golden = golden;
        Collider = new Hitbox(14f, 14f, -7f, -7f);
        Add(Follower);
        Add(new PlayerCollider(player => {
            if (Follower.Leader == null)
                player.Leader.GainFollower(Follower);
        }));
    }
}

[Tracked]
public class JumpthruPlatform : Entity {
    public JumpthruPlatform(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(data.Width, 5f);
    }
}

public class Spring : Entity {
    public enum Orientations { Floor, WallLeft, WallRight }

    public Orientations Orientation;

    public Spring(EntityData data, Vector2 offset, Orientations orientation) : base(data.Position + offset) {
        Orientation = orientation;
        Collider = orientation == Orientations.Floor ? new Hitbox(16f, 6f, -8f, -6f) : new Hitbox(6f, 16f, -3f, -8f);
    }
}

public class HangingLamp : Entity {
    public HangingLamp(EntityData data, Vector2 position) : base(position) {
        Collider = new Hitbox(8f, Math.Max(16, data.Height), -4f, 0f);
    }
}

// Its particles are set up once it is in a scene, with the player's dream dash from the session.
public class DreamBlock : Entity {
    public struct DreamParticle {
        public Vector2 Position;
        public Color Color;
    }

    private DreamParticle[] particles;
    private bool playerHasDreamDash;

    public DreamBlock(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(data.Width, data.Height);
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        playerHasDreamDash = SceneAs<Level>().Session.Inventory.DreamDash;
        particles = new DreamParticle[(int)(Width / 8f * (Height / 8f) * 0.7f)];
        for (int i = 0; i < particles.Length; i++) {
            particles[i].Position = new Vector2(Calc.Random.Next((int)Width), Calc.Random.Next((int)Height));
            particles[i].Color = playerHasDreamDash ? Color.White : Color.Gray;
        }
    }
}

// Hides itself while it is off the screen.
public class FloatingDebris : Entity {
    public FloatingDebris(EntityData data, Vector2 offset) : base(data.Position + offset) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() {
        base.Update();
        Camera camera = SceneAs<Level>().Camera;
        Visible = X >= camera.Left && X <= camera.Right && Y >= camera.Top && Y <= camera.Bottom;
    }
}

// The falling streaks drawn over the screen.
public class FallEffects : Entity {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render() {
        Camera camera = SceneAs<Level>().Camera;
        for (int i = 0; i < 8; i++)
            Draw.Rect(camera.Left + i * 40f, camera.Top, 1f, 24f, Color.White * 0.5f);
    }
}

// Moves the level's wind toward targetSpeed; a pattern's coroutine sets targetSpeed.
public class WindController : Entity {
    /// <summary>
    /// Only None and Left exist here, while the game's WindController has many more patterns, such
    /// as Right and Alternating.
    /// </summary>
    public enum Patterns { None, Left }

    public Vector2 targetSpeed;
    public Coroutine coroutine;

    public WindController(Patterns pattern) {
        Tag = Tags.TransitionUpdate;
        SetPattern(pattern);
    }

    public void SetPattern(Patterns pattern) {
        if (coroutine != null) {
            Remove(coroutine);
            coroutine = null;
        }
        targetSpeed = Vector2.Zero;
        if (pattern == Patterns.Left)
            Add(coroutine = new Coroutine(BlowLeft()));
    }

    private IEnumerator BlowLeft() {
        while (true) {
            targetSpeed.X = -400f;
            yield return null;
        }
    }

    public void SetAmbienceStrength(bool strong) => Audio.CurrentAmbienceEventInstance?.setParameterValue("wind", strong ? 1f : 0f);

    public override void Update() {
        base.Update();
        Level level = SceneAs<Level>();
        level.Wind.X = Calc.Approach(level.Wind.X, targetSpeed.X, 1000f * Engine.DeltaTime);
        level.Wind.Y = Calc.Approach(level.Wind.Y, targetSpeed.Y, 1000f * Engine.DeltaTime);
    }
}

public class VertexLight : Component {
    public float Alpha = 1f;

    public VertexLight() : base(false, false) { }
}

public class BloomPoint : Component {
    public float Alpha = 1f;

    public BloomPoint() : base(false, false) { }
}

public class SoundSource : Component {
    public SoundSource() : base(true, false) { }
}

// Lighting it plays the campfire start sound and brings its light and bloom up.
public class Bonfire : Entity {
    public enum Mode { Unlit, Lit, Smoking }

    public Mode CurrentMode;
    public bool Activated;
    private readonly VertexLight light = new();
    private readonly BloomPoint bloom = new();

    public Bonfire(Vector2 position, Mode mode) : base(position) {
        Add(light);
        Add(bloom);
        SetMode(mode);
    }

    public void SetMode(Mode mode) {
        if (mode == Mode.Lit && CurrentMode != Mode.Lit && Activated)
            Audio.Play("event:/env/local/campfire_start", Position);
        CurrentMode = mode;
        light.Alpha = bloom.Alpha = mode == Mode.Unlit ? 0f : 1f;
    }
}

public static class GameplayRenderer {
    public static void Begin() => Draw.SpriteBatch.Begin();
    public static void End() => Draw.SpriteBatch.End();
}
