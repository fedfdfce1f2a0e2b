/*
 * Streams a room's entities in groups from a StreamingPlan. Groups within LoadRadius of the camera
 * centre, or of the player when the player is away from it, are queued and spawned a few per
 * frame. Loaded groups beyond LoadRadius plus UnloadMargin are removed. Plan coordinates are
 * room-relative, so the room's top-left is subtracted from camera and player points. The module
 * skips streamed entities at level load, so they appear only through this controller.
 */
using System.Collections.Generic;
using Celeste;
using Celeste.Mod.Entities;
using Celeste.Mod.MountTin;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.MountTin;

// Loads the room's streamed entity groups as the camera or player comes near
// and removes groups that fall out of range. Entities listed in DoNotLoad are
// skipped.
[CustomEntity("EntityStreamingController")]
public class EntityStreamingController : Entity
{
    private StreamingPlan plan;
    private LevelData levelData;
    private Vector2 roomOffset;
    /// <summary>
    /// spawned[g] is null while group g is unloaded and holds its entities once loaded, even if the
    /// list is empty. queued[g] stops a group from entering the load queue twice.
    /// </summary>
    private List<Entity>[] spawned;
    private bool[] queued;
    private readonly Queue<int> loadQueue = new Queue<int>();
    private readonly List<int> loadedGroups = new List<int>();
    /// <summary>
    /// Reused each frame to collect candidate group indexes.
    /// </summary>
    private readonly List<int> nearby = new List<int>();
    private readonly DreamBlockRecolor dreamBlockRecolor = new DreamBlockRecolor();

    public EntityStreamingController(EntityData data, Vector2 offset)
        : base(data.Position + offset)
    {
        // Updates while the game is frozen, paused or mid transition, so
        // loading never stalls.
        Tag = Tags.FrozenUpdate | Tags.PauseUpdate | Tags.TransitionUpdate;
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        Level level = SceneAs<Level>();
        levelData = level.Session.LevelData;
        plan = StreamingPlan.For(levelData);
        if (plan == null) {
            // Nothing to stream in this room.
            RemoveSelf();
            return;
        }
        roomOffset = new Vector2(levelData.Bounds.Left, levelData.Bounds.Top);
        spawned = new List<Entity>[plan.Groups.Count];
        queued = new bool[plan.Groups.Count];

        // Near groups are loaded right away, so nothing pops in at room entry.
        QueueGroupsInRange();
        // The whole queue is drained here, ignoring MaxGroupsPerFrame.
        while (loadQueue.Count > 0) {
            LoadGroup(loadQueue.Dequeue());
        }
    }

    public override void Update()
    {
        base.Update();
        // Streaming stops while the session is in another room.
        if (plan == null || SceneAs<Level>().Session.Level != levelData.Name) {
            return;
        }
        QueueGroupsInRange();
        for (int i = 0; i < plan.MaxGroupsPerFrame && loadQueue.Count > 0; i++) {
            LoadGroup(loadQueue.Dequeue());
        }
        UnloadFarGroups();
        dreamBlockRecolor.Update(Scene);
    }

    private Vector2 CameraCenter()
    {
        Monocle.Camera camera = SceneAs<Level>().Camera;
        return new Vector2((camera.Left + camera.Right) / 2f, (camera.Top + camera.Bottom) / 2f) - roomOffset;
    }

    private bool PlayerFocus(Vector2 cameraCenter, out Vector2 playerPoint)
    {
        Player player = Scene.Tracker.GetEntity<Player>();
        playerPoint = player == null ? default : player.Center - roomOffset;
        // The player counts as a second focus only when more than 64 px from the camera centre
        // (compared squared, against 4096); otherwise the camera alone decides.
        return player != null && Vector2.DistanceSquared(playerPoint, cameraCenter) > 64f * 64f;
    }

    private static float FocusDistance(StreamingPlan.Group group, Vector2 camera, bool hasPlayer, Vector2 player)
    {
        return hasPlayer ? System.MathF.Min(group.DistanceTo(camera), group.DistanceTo(player)) : group.DistanceTo(camera);
    }

    private void QueueGroupsInRange()
    {
        Vector2 camera = CameraCenter();
        bool hasPlayer = PlayerFocus(camera, out Vector2 player);
        nearby.Clear();
        plan.CollectGroupsNear(camera, plan.LoadRadius, nearby);
        // A group near both points can appear twice in nearby. The queued flag keeps it to one
        // queue entry, and each candidate is checked again against LoadRadius.
        if (hasPlayer) {
            plan.CollectGroupsNear(player, plan.LoadRadius, nearby);
        }
        foreach (int g in nearby) {
            if (spawned[g] == null && !queued[g] && FocusDistance(plan.Groups[g], camera, hasPlayer, player) <= plan.LoadRadius) {
                queued[g] = true;
                loadQueue.Enqueue(g);
            }
        }
    }

    private void LoadGroup(int i)
    {
        queued[i] = false;
        if (spawned[i] != null) {
            return;
        }
        Level level = SceneAs<Level>();
        List<Entity> entities = new List<Entity>(plan.Groups[i].Members.Count);
        foreach (EntityData data in plan.Groups[i].Members) {
            // Entities listed in the session's DoNotLoad are skipped, and null results are not
            // added.
            if (level.Session.DoNotLoad.Contains(new EntityID(levelData.Name, data.ID))) {
                continue;
            }
            Entity entity = EntitySpawner.Create(level, levelData, roomOffset, data);
            if (entity != null) {
                level.Add(entity);
                entities.Add(entity);
                if (entity is DreamBlock dreamBlock) {
                    dreamBlockRecolor.Add(dreamBlock);
                }
            }
        }
        spawned[i] = entities;
        loadedGroups.Add(i);
    }

    private void UnloadFarGroups()
    {
        Vector2 camera = CameraCenter();
        bool hasPlayer = PlayerFocus(camera, out Vector2 player);
        // The margin gives hysteresis: with LoadRadius 300 and UnloadMargin 100, a group loads
        // within 300 px and unloads only beyond 400, so it does not flicker at the edge.
        float keep = plan.LoadRadius + plan.UnloadMargin;
        for (int i = loadedGroups.Count - 1; i >= 0; i--) {
            int g = loadedGroups[i];
            if (FocusDistance(plan.Groups[g], camera, hasPlayer, player) <= keep) {
                continue;
            }
            foreach (Entity e in spawned[g]) {
                if (e.Scene != null) {
                    e.RemoveSelf();
                }
            }
            spawned[g] = null;
            // This is a swap-remove. The last entry has already been visited by this backward
            // loop, so moving it here skips nothing, but loadedGroups order is not kept.
            loadedGroups[i] = loadedGroups[loadedGroups.Count - 1];
            loadedGroups.RemoveAt(loadedGroups.Count - 1);
        }
    }

    public override void DebugRender(Monocle.Camera camera)
    {
        base.DebugRender(camera);
        if (plan == null) {
            return;
        }
        // roomOffset is added back to draw in world space: green for the load radius, red for the
        // unload radius, and a box around each loaded group.
        Vector2 center = CameraCenter() + roomOffset;
        Draw.Circle(center, plan.LoadRadius, Color.LimeGreen, 32);
        Draw.Circle(center, plan.LoadRadius + plan.UnloadMargin, Color.Red * 0.6f, 32);
        foreach (int g in loadedGroups) {
            StreamingPlan.Group group = plan.Groups[g];
            Draw.HollowRect(group.Left + roomOffset.X, group.Top + roomOffset.Y,
                group.Right - group.Left, group.Bottom - group.Top, Color.LimeGreen * 0.5f);
        }
    }
}
