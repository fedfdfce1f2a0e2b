/*
 * Entering the trigger gives the scene's WindController, which is created if absent, a fixed
 * leftward targetSpeed.X of -1000 after removing its pattern coroutine.
 */
using Celeste.Mod.Entities;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.galtatec.Triggers;

[CustomEntity("GarviDex/welmemex/LeftCrazyWindTrigger")]
public class LeftCrazyWindTrigger : Trigger
{
    private WindController windController;

    public LeftCrazyWindTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        windController = Scene.Entities.FindFirst<WindController>();
        if (windController == null) {
            windController = new WindController(WindController.Patterns.None);
            Scene.Add(windController);
        }
    }

    public override void OnEnter(Player player) {
        base.OnEnter(player);
        // Repeats the lookup from Added, so the wind applies to whichever controller the scene
        // holds when the player enters.
        windController = Scene.Entities.FindFirst<WindController>();
        if (windController == null) {
            windController = new WindController(WindController.Patterns.None);
            Scene.Add(windController);
        }
        windController.SetPattern(WindController.Patterns.None);
        // Removing and nulling the coroutine also makes GlobalAlternatingWindTrigger's marker
        // check fail, so its cycle stops writing to this controller.
        if (windController.coroutine != null)
        {
            windController.Remove(windController.coroutine);
            windController.coroutine = null;
        }
        windController.targetSpeed.X = -1000;
        windController.SetAmbienceStrength(true);
    }

    /// <summary>
    /// Draws the collider red while collidable and dark red otherwise.
    /// </summary>
    public override void DebugRender(Camera camera)
    {
        base.DebugRender(camera);
        Collider.Render(camera, Collidable ? Color.Red : Color.DarkRed);
    }
}
