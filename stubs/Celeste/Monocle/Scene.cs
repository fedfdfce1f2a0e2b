// Stand-in for Monocle's scene, entity list and tracker: adds and removes take effect at the
// next list update, and the tracker answers for [Tracked] types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Monocle;

public class Scene {
    public float TimeActive;
    public bool Paused;
    public readonly EntityList Entities;
    public readonly Tracker Tracker = new();

    public Scene() {
        Entities = new EntityList(this);
    }

    public void Add(Entity entity) => Entities.Add(entity);
    public void Remove(Entity entity) => Entities.Remove(entity);

    public virtual void Update() {
        TimeActive += Engine.DeltaTime;
        Entities.UpdateLists();
        foreach (Entity entity in Entities.ToArray()) {
            if (entity.Active && entity.Scene == this && (!Paused || entity.TagCheck(Celeste.Tags.PauseUpdate)))
                entity.Update();
        }
        Entities.UpdateLists();
    }

    /// <summary>
    /// Entities draw in the order they were added, with Depth ignored, while Monocle keeps its
    /// entity list sorted by Depth and draws the deepest first, through the scene's renderers.
    /// </summary>
    public virtual void Render() {
        foreach (Entity entity in Entities.ToArray()) {
            if (entity.Visible)
                entity.Render();
        }
    }
}

public class EntityList : IEnumerable<Entity> {
    private readonly Scene scene;
    private readonly List<Entity> entities = new();
    private readonly List<Entity> toAdd = new();
    private readonly List<Entity> toRemove = new();

    public EntityList(Scene scene) {
        this.scene = scene;
    }

    public int Count => entities.Count;

    public void Add(Entity entity) {
        if (!toAdd.Contains(entity) && !entities.Contains(entity))
            toAdd.Add(entity);
    }

    public void Remove(Entity entity) {
        if (!toAdd.Remove(entity) && !toRemove.Contains(entity) && entities.Contains(entity))
            toRemove.Add(entity);
    }

    // Removals first, then the batch of additions: each gets Added, then the whole batch Awake.
    // What those calls add or remove is handled in the next round.
    public void UpdateLists() {
        while (toAdd.Count > 0 || toRemove.Count > 0) {
            Entity[] removing = toRemove.ToArray();
            toRemove.Clear();
            foreach (Entity entity in removing) {
                entities.Remove(entity);
                entity.Removed(scene);
            }
            Entity[] adding = toAdd.ToArray();
            toAdd.Clear();
            entities.AddRange(adding);
            foreach (Entity entity in adding)
                entity.Added(scene);
            foreach (Entity entity in adding) {
                if (entity.Scene == scene)
                    entity.Awake(scene);
            }
        }
    }

    public T FindFirst<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();

    public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[AttributeUsage(AttributeTargets.Class)]
public class TrackedAttribute : Attribute {
    public bool Inherited;

    public TrackedAttribute(bool inherited = false) {
        Inherited = inherited;
    }
}

public class Tracker {
    private readonly Dictionary<Type, List<Entity>> entities = new();

    // A type is tracked under itself when it has [Tracked], and under each base that has
    // [Tracked(true)].
    private static IEnumerable<Type> TrackedAs(Type type) {
        for (Type t = type; t != null; t = t.BaseType) {
            TrackedAttribute tracked = t.GetCustomAttribute<TrackedAttribute>(false);
            if (tracked != null && (t == type || tracked.Inherited))
                yield return t;
        }
    }

    internal void EntityAdded(Entity entity) {
        foreach (Type type in TrackedAs(entity.GetType())) {
            if (!entities.TryGetValue(type, out List<Entity> list))
                entities[type] = list = new List<Entity>();
            list.Add(entity);
        }
    }

    internal void EntityRemoved(Entity entity) {
        foreach (Type type in TrackedAs(entity.GetType()))
            entities[type].Remove(entity);
    }

    /// <summary>
    /// A type with no entry gives a new empty list that is not stored, while Monocle throws for a
    /// type that is not tracked.
    /// </summary>
    public List<Entity> GetEntities<T>() where T : Entity
        => entities.TryGetValue(typeof(T), out List<Entity> list) ? list : new List<Entity>();

    public T GetEntity<T>() where T : Entity => GetEntities<T>().FirstOrDefault() as T;

    public int CountEntities<T>() where T : Entity => GetEntities<T>().Count;
}
