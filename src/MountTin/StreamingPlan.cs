/*
 * Builds a streaming plan for each room on first use and caches it against its LevelData. Build
 * reads the room's controller entity and takes entities whose names are on its type list and can
 * be spawned. Entities with nodes, or touching any sized entity not on the list, stay loaded. The
 * rest are merged into groups of touching rectangles with union-find. Each group's bounding box is
 * recorded in every 256-pixel cell it covers, so CollectGroupsNear can return candidate group
 * indices for a point and radius. IsStreamed answers by reference whether an EntityData belongs to
 * a group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.MountTin;

// Стриминг комнат: сущности выбранных типов, не касающиеся прочих и неподвижные, делятся на
// группы касающихся, а группы раскладываются по ячейкам комнаты.
public class StreamingPlan {

#nullable enable

    /// <summary>
    /// A room without an entity of this name gets no plan.
    /// </summary>
    public const string ControllerName = "EntityStreamingController";
    public const string DefaultTypes =
        "jumpThru,spring,wallSpringLeft,wallSpringRight,dreamBlock,hanginglamp," +
        "MaxHelpingHand/ReskinnableFloatingDebris,MaxHelpingHand/SidewaysJumpThru," +
        "MaxHelpingHand/NoDashRefillSpring,MaxHelpingHand/NoDashRefillSpringLeft," +
        "MaxHelpingHand/NoDashRefillSpringRight,MaxHelpingHand/NoDashRefillSpringDown";

    /// <summary>
    /// Rectangles separated by a gap of less than 2 pixels count as touching.
    /// </summary>
    private const float TouchPadding = 2f;

    public readonly List<Group> Groups = new List<Group>();
    /// <summary>
    /// These three are filled only from the controller's attributes; nothing in this class reads
    /// them.
    /// </summary>
    public float LoadRadius;
    public float UnloadMargin;
    public int MaxGroupsPerFrame;

    /// <summary>
    /// Reference comparison, so two EntityData with equal contents are still told apart.
    /// </summary>
    private readonly HashSet<EntityData> streamed =
        new HashSet<EntityData>(ReferenceEqualityComparer.Instance);

    private const int CellSize = 256;
    /// <summary>
    /// Indexed [x, y]; a slot stays null until some group's box covers that cell.
    /// </summary>
    private List<int>?[,] cells = new List<int>?[0, 0];
    private int cellsX;
    private int cellsY;

    /// <summary>
    /// Entries disappear once their LevelData is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<LevelData, StreamingPlan> cache = [];

    // Отметка комнаты без контроллера — отказ тоже кешируется.
    private static readonly StreamingPlan none = new StreamingPlan();

    public bool IsStreamed(EntityData data) => streamed.Contains(data);

    /// <summary>
    /// Rooms without a controller cache the shared none marker, so Build runs once per LevelData
    /// either way and the caller still gets null.
    /// </summary>
    public static StreamingPlan? For(LevelData levelData) {
        if (!cache.TryGetValue(levelData, out StreamingPlan? plan)) {
            plan = Build (levelData) ?? none;
            cache.AddOrUpdate (levelData, plan);
        }
        return plan == none ? null : plan;
    }

    private static StreamingPlan? Build(LevelData levelData) {
        EntityData? controller =
            levelData.Entities.FirstOrDefault (e => e.Name == ControllerName);
        if (controller == null)
            return null;
        // Clamps: load radius at least 64, unload margin at least 0, and at least one group per
        // frame.
        var plan = new StreamingPlan {
            LoadRadius = Math.Max (64f, controller.Float ("loadRadius", 1000f)),
            UnloadMargin = Math.Max (0f, controller.Float ("unloadMargin", 128f)),
            MaxGroupsPerFrame = Math.Max (1, controller.Int ("maxGroupsPerFrame", 20)),
        };
        var types = new HashSet<string>();
        foreach (var type in controller.Attr("types", DefaultTypes)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            // Types that cannot be spawned later are dropped with a warning, so their entities
            // stay loaded.
            if (EntitySpawner.CanSpawn(type))
                types.Add(type);
            else
                Logger.Log(LogLevel.Warn, "EntityStreaming",
                    $"room {levelData.Name}: can't spawn '{type}' later (unknown type or mod not loaded), it won't be streamed");
        }

        List<EntityData> all = levelData.Entities.Where (e => types.Contains (e.Name)).ToList();
        // Only entities with a width or height can anchor; point entities not on the list are
        // ignored here.
        List<RectF> feature = levelData.Entities
            .Where (e => !types.Contains (e.Name) && (e.Width > 0 || e.Height > 0))
            .Select (RectOf).ToList();
        var streamedEntities = new List<EntityData>();
        int stayed = 0;
        foreach (EntityData entity in all) {
            RectF rect = RectOf (entity);
            // с узлами — движущаяся, остаётся загруженной
            bool moving = entity.Nodes != null && entity.Nodes.Length != 0;
            bool anchored = moving || feature.Any (f => rect.Touches (f, TouchPadding));
            if (anchored)
                stayed++;
            else
                streamedEntities.Add (entity);
        }
        RectF[] streamedRects = streamedEntities.Select (RectOf).ToArray();

        // Each entity starts as its own root; Find halves paths by pointing each visited node at
        // its grandparent.
        int[] parent = Enumerable.Range (0, streamedEntities.Count).ToArray();
        int Find(int i) {
            while (parent[i] != i)
                i = parent[i] = parent[parent[i]];
            return i;
        }
        // Every pair is compared once, so cost grows with the square of the streamed count.
        for (int i = 0; i < streamedEntities.Count; i++)
            for (int j = i + 1; j < streamedEntities.Count; j++)
                if (streamedRects[i].Touches (streamedRects[j], TouchPadding))
                    parent[Find (i)] = Find (j);

        // Groups follow the order in which their roots are first met, and their list indices are
        // what the cells store.
        var byRoot = new Dictionary<int, Group>();
        for (int i = 0; i < streamedEntities.Count; i++) {
            int root = Find (i);
            if (!byRoot.TryGetValue (root, out Group? group))
                byRoot.Add (root, group = new Group());
            group.Members.Add (streamedEntities[i]);
            group.Include (streamedRects[i]);
            plan.streamed.Add (streamedEntities[i]);
        }
        plan.Groups.AddRange (byRoot.Values);
        plan.BuildCells (levelData);

        string breakdown = string.Join (", ", streamedEntities.GroupBy (e => e.Name)
            .OrderByDescending (g => g.Count()).Select (g => $"{g.Count()} {g.Key}"));
        Logger.Log (LogLevel.Info, "EntityStreaming",
            $"room {levelData.Name}: streaming {streamedEntities.Count} entities in {plan.Groups.Count} groups, " +
            $"keeping {stayed} loaded (touching non-streamed entities or moving). Streamed: {breakdown}");
        return plan;
    }

    private static RectF RectOf(EntityData e) {
        float w = e.Width, h = e.Height;
        if (w <= 0f && h <= 0f) // нет размеров — квадрат 16×16 вокруг позиции
            return new RectF (e.Position.X - 8f, e.Position.Y - 8f, 16f, 16f);
        // Sized entities are kept at least 8×8, so thin ones still have area to touch.
        return new RectF (e.Position.X, e.Position.Y, Math.Max (w, 8f), Math.Max (h, 8f));
    }

    /// <summary>
    /// Returns candidates only, without checking distance, and a group covering several scanned
    /// cells is appended once per cell. Example: point (300,100), radius 200 gives columns 0 to 1
    /// and rows from -1 clamped to 0 up to 1. Points outside the room are clamped to edge cells.
    /// </summary>
    public void CollectGroupsNear(Vector2 roomPoint, float radius, List<int> into) {
        int x0 = ClampX ((int)Math.Floor ((roomPoint.X - radius) / CellSize));
        int x1 = ClampX ((int)Math.Floor ((roomPoint.X + radius) / CellSize));
        int y0 = ClampY ((int)Math.Floor ((roomPoint.Y - radius) / CellSize));
        int y1 = ClampY ((int)Math.Floor ((roomPoint.Y + radius) / CellSize));
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
                if (cells[x, y] != null)
                    into.AddRange(cells[x, y]!);
    }

    private void BuildCells(LevelData levelData) {
        // A 320-wide room gives ceil(1.25) = 2 columns; an empty dimension still gets one cell.
        cellsX = Math.Max(1, (int)Math.Ceiling(levelData.Bounds.Width / (float)CellSize));
        cellsY = Math.Max(1, (int)Math.Ceiling(levelData.Bounds.Height / (float)CellSize));
        cells = new List<int>?[cellsX, cellsY];
        for (int i = 0; i < Groups.Count; i++) {
            Group group = Groups[i];
            // Group boxes hanging past the room edge are clamped into the border cells.
            int x0 = ClampX((int)Math.Floor(group.Left / CellSize));
            int x1 = ClampX((int)Math.Floor(group.Right / CellSize));
            int y0 = ClampY((int)Math.Floor(group.Top / CellSize));
            int y1 = ClampY((int)Math.Floor(group.Bottom / CellSize));
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    (cells[x, y] ??= new List<int>()).Add(i);
        }
    }
    private int ClampX(int x) => Math.Clamp(x, 0, cellsX - 1);
    private int ClampY(int y) => Math.Clamp(y, 0, cellsY - 1);

#nullable restore

    // Связный кусок раскладки комнаты: стриминг снимает и возвращает целыми группами
    public class Group {
        public readonly List<EntityData> Members = new List<EntityData>();
        /// <summary>
        /// Starting at the opposite extremes lets the first Include set the box outright.
        /// </summary>
        public float Left = float.MaxValue, Top = float.MaxValue;
        public float Right = float.MinValue, Bottom = float.MinValue;

        public void Include(RectF r) {
            Left = Math.Min (Left, r.X);
            Top = Math.Min (Top, r.Y);
            Right = Math.Max (Right, r.X + r.W);
            Bottom = Math.Max (Bottom, r.Y + r.H);
        }

        /// <summary>
        /// Returns 0 inside the box, otherwise the distance to its nearest edge or corner; for a
        /// box spanning X 0 to 10, p.X = 15 gives dx = 5.
        /// </summary>
        public float DistanceTo(Vector2 p) {
            float dx = Math.Max (Math.Max (Left - p.X, 0f), p.X - Right);
            float dy = Math.Max (Math.Max (Top - p.Y, 0f), p.Y - Bottom);
            return MathF.Sqrt (dx * dx + dy * dy);
        }
    }

    public readonly struct RectF {
        public readonly float X, Y, W, H;

        public RectF(float x, float y, float w, float h) {
            X = x; Y = y; W = w; H = h;
        }

        /// <summary>
        /// Example: A at X 0 to 10 touches B starting at 11 (9 &lt; 10) but not B starting at 12
        /// (10 &lt; 10 fails).
        /// </summary>
        public bool Touches(RectF o, float pad)
            => X - pad < o.X + o.W && o.X - pad < X + W && Y - pad < o.Y + o.H && o.Y - pad < Y + H;
    }
}
