// Stand-in for Monocle's entities, components and hitboxes.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle;

public class Entity {
    public Scene Scene;
    public Vector2 Position;
    public bool Active = true, Visible = true, Collidable = true;
    public int Depth;
    public int Tag;
    public readonly List<Component> Components = new();
    private Collider collider;

    public Entity() { }

    public Entity(Vector2 position) {
        Position = position;
    }

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }

    public Collider Collider {
        get => collider;
        set {
            collider = value;
            if (value != null)
                value.Entity = this;
        }
    }

    public float Width => collider?.Width ?? 0f;
    public float Height => collider?.Height ?? 0f;
    public float Left => collider == null ? X : collider.AbsoluteLeft;
    public float Top => collider == null ? Y : collider.AbsoluteTop;
    public float Right => Left + Width;
    public float Bottom => Top + Height;
    public Vector2 Center => new Vector2(Left + Width / 2f, Top + Height / 2f);

    /// <summary>
    /// Tracker registration happens here, so an override that does not call base leaves the entity
    /// untracked, while Monocle's entity list registers the entity with the tracker itself before
    /// calling Added.
    /// </summary>
    public virtual void Added(Scene scene) {
        Scene = scene;
        scene.Tracker.EntityAdded(this);
    }

    public virtual void Awake(Scene scene) { }

    public virtual void Removed(Scene scene) {
        scene.Tracker.EntityRemoved(this);
        Scene = null;
    }

    public virtual void Update() {
        foreach (Component component in Components.ToArray()) {
            if (component.Active && component.Entity == this)
                component.Update();
        }
    }

    public virtual void Render() {
        foreach (Component component in Components.ToArray()) {
            if (component.Visible && component.Entity == this)
                component.Render();
        }
    }

    public virtual void DebugRender(Camera camera) {
        Collider?.Render(camera, Color.Red);
    }

    public void RemoveSelf() => Scene?.Remove(this);

    public T SceneAs<T>() where T : Scene => Scene as T;

    public bool TagCheck(int tag) => (Tag & tag) != 0;

    public void Add(Component component) {
        Components.Add(component);
        component.Added(this);
    }

    // A component the entity does not hold is left alone.
    public void Remove(Component component) {
        if (Components.Remove(component))
            component.Removed(this);
    }

    public T Get<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    public bool CollideRect(Rectangle rect)
        => Collidable && collider != null && collider.AbsoluteLeft < rect.Right && rect.Left < collider.AbsoluteLeft + collider.Width
            && collider.AbsoluteTop < rect.Bottom && rect.Top < collider.AbsoluteTop + collider.Height;

    /// <summary>
    /// The int casts cut the other entity's bounds to whole numbers, so a Left of 10.7 is tested as
    /// 10, while Monocle compares the two hitboxes with their float bounds.
    /// </summary>
    public bool CollideCheck(Entity other)
        => other.Collidable && other.Collider != null && CollideRect(new Rectangle((int)other.Left, (int)other.Top, (int)other.Width, (int)other.Height));
}

public class Component {
    public Entity Entity;
    public bool Active, Visible;

    public Component(bool active, bool visible) {
        Active = active;
        Visible = visible;
    }

    public Scene Scene => Entity?.Scene;

    public virtual void Added(Entity entity) {
        Entity = entity;
    }

    public virtual void Removed(Entity entity) {
        Entity = null;
    }

    public virtual void Update() { }
    public virtual void Render() { }

    public void RemoveSelf() => Entity?.Remove(this);
}

public abstract class Collider {
    public Entity Entity;
    public Vector2 Position;
    public float Width, Height;

    public float AbsoluteLeft => (Entity?.X ?? 0f) + Position.X;
    public float AbsoluteTop => (Entity?.Y ?? 0f) + Position.Y;

    public void Render(Camera camera, Color color) => Draw.HollowRect(AbsoluteLeft, AbsoluteTop, Width, Height, color);
}

public class Hitbox : Collider {
    public Hitbox(float width, float height, float x = 0f, float y = 0f) {
        Width = width;
        Height = height;
        Position = new Vector2(x, y);
    }
}
