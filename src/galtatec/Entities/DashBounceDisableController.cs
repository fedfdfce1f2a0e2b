/*
 * A global marker entity: while one exists, the module's DashBegin hook sets the player's
 * varJumpTimer to 0. Added removes every other instance, so one controller at most stays tracked.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.galtatec.Entities;

[CustomEntity("GarviDex/welmemex/DashBounceDisableController")]
[Tracked(false)]
public class DashBounceDisableController : Entity {
    public DashBounceDisableController(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Tag = (int)Tags.Global;
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        foreach (DashBounceDisableController controller in scene.Tracker.GetEntities<DashBounceDisableController>()) {
            if (controller == this) continue;
            controller.RemoveSelf();
        }
    }
}
