// Stand-in for the game's player and the parts it drives: triggers, player colliders, followers,
// time rate modifiers and the dead body that respawns it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

[Tracked]
public class Player : Entity {
    public enum IntroTypes { Transition, Respawn, None }

    public Vector2 Speed;
    public float varJumpTimer;
    public bool JustRespawned = true;
    public bool Dead;
    public int Dashes = 1, MaxDashes = 1;
    public Leader Leader;
    private Vector2 spawnPosition;
    private readonly HashSet<Trigger> triggersInside = new();

    public Player(Vector2 position) : base(position) {
        Collider = new Hitbox(8f, 11f, -4f, -11f);
        Add(Leader = new Leader());
        spawnPosition = position;
    }

    // Safe ground: standing on the room's floor or on top of a jump-through platform.
    public bool OnSafeGround => Scene is Level level && !Dead
        && (Bottom >= level.Bounds.Bottom || Scene.Tracker.GetEntities<JumpthruPlatform>()
            .Any(platform => Bottom == platform.Top && Right > platform.Left && Left < platform.Right));

    public override void Update() {
        base.Update();
        if (Position != spawnPosition)
            JustRespawned = false;
        foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>().Cast<Trigger>().ToArray()) {
            if (Dead || Scene == null)
                break;
            if (CollideCheck(trigger)) {
                if (triggersInside.Add(trigger))
                    trigger.OnEnter(this);
                trigger.OnStay(this);
            } else if (triggersInside.Remove(trigger)) {
                trigger.OnLeave(this);
            }
        }
        foreach (Entity entity in Scene?.Entities.ToArray() ?? Array.Empty<Entity>()) {
            foreach (PlayerCollider collider in entity.Components.OfType<PlayerCollider>().ToArray()) {
                if (!Dead && entity.Scene != null && CollideCheck(entity))
                    collider.OnCollide(this);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DashBegin() {
        Dashes = Math.Max(0, Dashes - 1);
    }

    public bool RefillDash() {
        bool refilled = Dashes < MaxDashes;
        Dashes = MaxDashes;
        return refilled;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) {
        Level level = SceneAs<Level>();
        // evenIfInvincible is ignored here. In the game, the Invincible assist stops the death
        // unless that argument is set.
        if (Dead || level == null)
            return null;
        Dead = true;
        if (registerDeathInStats) {
            level.Session.Deaths++;
            level.Session.DeathsInCurrentLevel++;
            SaveData.Instance.AddDeath(level.Session.Area);
        }
        PlayerDeadBody body = new PlayerDeadBody(this, direction);
        level.Add(body);
        RemoveSelf();
        return body;
    }
}

// Reloads the room a second after the death, which respawns the player.
public class PlayerDeadBody : Entity {
    public PlayerDeadBody(Player player, Vector2 direction) : base(player.Position) {
        Add(new Coroutine(Respawn()));
    }

    private IEnumerator Respawn() {
        yield return 1f;
        SceneAs<Level>().Reload();
    }
}

[Tracked(true)]
public class Trigger : Entity {
    public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(data.Width, data.Height);
        Visible = false;
    }

    public virtual void OnEnter(Player player) { }
    public virtual void OnStay(Player player) { }
    public virtual void OnLeave(Player player) { }
}

public class PlayerCollider : Component {
    public Action<Player> OnCollide;

    public PlayerCollider(Action<Player> onCollide) : base(false, false) {
        OnCollide = onCollide;
    }
}

public class TimeRateModifier : Component {
    public float Multiplier;
    public bool Enabled;

    public TimeRateModifier(float multiplier, bool enabled = true) : base(false, false) {
        Multiplier = multiplier;
        Enabled = enabled;
    }
}

// Followers trail their leader's entity.
public class Leader : Component {
    public List<Follower> Followers = new();

    public Leader() : base(true, false) { }

    public void GainFollower(Follower follower) {
        follower.Leader?.LoseFollower(follower);
        Followers.Add(follower);
        follower.Leader = this;
    }

    public void LoseFollower(Follower follower) {
        Followers.Remove(follower);
        follower.Leader = null;
    }

    public override void Update() {
        for (int i = 0; i < Followers.Count; i++) {
            Entity entity = Followers[i].Entity;
            if (entity != null && entity.Active)
                entity.Position = Entity.Position + new Vector2(-12f * (i + 1), -16f);
        }
    }
}

public class Follower : Component {
    public Leader Leader;

    public Follower() : base(false, false) { }
}
