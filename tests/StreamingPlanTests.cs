// StreamingPlan's rules: anchoring, grouping, entity rects, settings, cell lookup, distance, cache.
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.MountTin;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests;

public class StreamingPlanTests {
    /// <summary>
    /// A room whose controller settings are out of range, with a block, jump-throughs beside it,
    /// springs 16 px apart, a lone spring and a spring with nodes.
    /// </summary>
    static Host Room() => new("""
        {"name": "EntityStreamingController", "id": 1, "x": 0, "y": 0, "loadRadius": 10, "unloadMargin": -5, "maxGroupsPerFrame": 0},
        {"name": "block", "id": 2, "x": 100, "y": 100, "width": 16, "height": 16},
        {"name": "jumpThru", "id": 3, "x": 80.5, "y": 100, "width": 18},
        {"name": "jumpThru", "id": 4, "x": 118, "y": 100, "width": 4},
        {"name": "spring", "id": 5, "x": 1000, "y": 500},
        {"name": "spring", "id": 6, "x": 716, "y": 100},
        {"name": "spring", "id": 7, "x": 700, "y": 100},
        {"name": "spring", "id": 8, "x": 732, "y": 100},
        {"name": "spring", "id": 9, "x": 900, "y": 400, "nodes": [[900, 300]]}
        """, width: 1024, height: 512);

    /// <summary>
    /// Builds the plan from the loaded room's LevelData and returns the host so the caller can
    /// dispose it.
    /// </summary>
    static (Host, StreamingPlan, LevelData) Plan() {
        Host h = Room();
        LevelData d = h.Level.Session.LevelData;
        return (h, StreamingPlan.For(d), d);
    }

    /// <summary>
    /// Finds the single group that has a member at this X.
    /// </summary>
    static StreamingPlan.Group G(StreamingPlan p, float x) => p.Groups.Single(g => g.Members.Any(m => m.Position.X == x));

    [Fact]
    public void Groups() {
        var (h, p, d) = Plan();
        using (h) {
            // One flag per entity in file order: the controller, the block and the jump-through at
            // 80.5 load normally; the jump-through at 118 and springs 5–8 are streamed; spring 9
            // is excluded because it has nodes.
            Assert.Equal(new[] { false, false, false, true, true, true, true, true, false }, d.Entities.Select(p.IsStreamed));
            Assert.Equal(3, p.Groups.Count);
            // Springs 16 px apart join one group of 3, giving three groups in all.
            Assert.Equal(3, G(p, 700).Members.Count);
            // Each spring spans ±8 px around its position, so springs at 700–732 give a group
            // rectangle from 692 to 740 and from 92 to 108.
            Assert.Equal((692f, 92f, 740f, 108f), (G(p, 716).Left, G(p, 732).Top, G(p, 700).Right, G(p, 700).Bottom));
            // The 4 px jump-through at 118 is treated as 8 px wide and 8 px tall.
            Assert.Equal((118f, 100f, 126f, 108f), (G(p, 118).Left, G(p, 118).Top, G(p, 118).Right, G(p, 118).Bottom));
            // The settings are clamped: radius 10 becomes 64, margin −5 becomes 0, and 0 groups
            // per frame becomes 1.
            Assert.Equal((64f, 0f, 1), (p.LoadRadius, p.UnloadMargin, p.MaxGroupsPerFrame));
            // Plans are cached per LevelData.
            Assert.Same(p, StreamingPlan.For(d));
        }
        using Host none = new("""{"name": "spring", "id": 1, "x": 10, "y": 10}""");
        // A room with no controller gets no plan, and all its entities load normally.
        Assert.Null(StreamingPlan.For(none.Level.Session.LevelData));
        Assert.Single(none.Level.Entities);
    }

    [Fact]
    public void Queries() {
        var (h, p, _) = Plan();
        using (h) {
            List<int> near = [], far = [];
            // Points far outside the room still return the group nearest that corner, at 118 for
            // the top-left and at 1000 for the bottom-right.
            p.CollectGroupsNear(new Vector2(-999, -999), 1, near);
            p.CollectGroupsNear(new Vector2(9999, 9999), 1, far);
            Assert.Equal([p.Groups.IndexOf(G(p, 118))], near);
            Assert.Equal([p.Groups.IndexOf(G(p, 1000))], far);
            StreamingPlan.Group g = G(p, 1000);
            Assert.Equal(0f, g.DistanceTo(new Vector2(1000, 500)));
            // The spring rectangle is 992–1008 by 492–508; from (1011,512) the gaps are 3 and 4,
            // giving 5, and the opposite corner gives 5 the same way.
            Assert.Equal(5f, g.DistanceTo(new Vector2(1011, 512)), 0.001);
            Assert.Equal(5f, g.DistanceTo(new Vector2(989, 488)), 0.001);
        }
    }
}
