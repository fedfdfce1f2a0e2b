/*
 * Cycles the wind through left, none, right and none for 3, 2, 3 and 2 seconds, driven by the
 * trigger's Update whether or not the player is inside. Values reach the scene's WindController
 * only after the player enters. Entering installs a marker Coroutine as the controller's
 * coroutine. If anything later replaces that coroutine, the writes stop.
 */
using System.Collections;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.galtatec.Triggers;

[CustomEntity("GarviDex/welmemex/GlobalAlternatingWindTrigger")]
public class GlobalAlternatingWindTrigger : Trigger {

    /// <summary>
    /// A marker compared by reference with the controller's coroutine; this initial instance is
    /// never handed to a controller, so nothing is written before OnEnter.
    /// </summary>
    private Coroutine fakeCoroutine = new(true);
    private float waitTimer;
    /// <summary>
    /// A currentDir of -1, 0 or 1 times 400 gives a targetSpeed.X of -400, 0 or 400.
    /// </summary>
    private const float SpeedMultiplier = 400f;
    private int currentDir;
    private WindController windController;
    private IEnumerator windCycle;

    public GlobalAlternatingWindTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        windCycle = CustomAlternatingWind();
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        windController = getController();
    }

    /// <summary>
    /// Leftover negative time carries into the next wait: -0.01 plus a yielded 3 gives 2.99, which
    /// keeps the 10-second cycle from drifting.
    /// </summary>
    public override void Update() {
        waitTimer -= Engine.DeltaTime;
        if (waitTimer > 0) return;
        windCycle.MoveNext();
        waitTimer = (float) windCycle.Current + waitTimer;
    }


    public override void OnEnter(Player player) {
        base.OnEnter(player);
        
        windController = getController();
        windController.SetPattern(WindController.Patterns.None);
        windController.coroutine = fakeCoroutine = new(true);
        // Applies the current direction at once instead of waiting for the next step of the cycle.
        updateControllerMaybe();
    }

    private IEnumerator CustomAlternatingWind()
    {
        while (true)
        {
            currentDir = -1;
            updateControllerMaybe();
            yield return 3f;
            currentDir = 0;
            updateControllerMaybe();
            yield return 2f;
            currentDir = 1;
            updateControllerMaybe();
            yield return 3f;
            currentDir = 0;
            updateControllerMaybe();
            yield return 2f;
        }
    }

    private void updateControllerMaybe() {
        if (windController is null || windController.coroutine != fakeCoroutine) return;
        windController.targetSpeed.X = currentDir * SpeedMultiplier;
        windController.SetAmbienceStrength(false);
    }

    /// <summary>
    /// Reuses the first WindController in the scene, or adds one with no pattern.
    /// </summary>
    private WindController getController() {
        WindController controller = Scene.Entities.FindFirst<WindController>();
        if (controller == null) {
            Scene.Add(controller = new WindController(WindController.Patterns.None));
        }
        return controller;
    }

    public override void DebugRender(Camera camera) {
        base.DebugRender(camera);
        Collider.Render(camera, Collidable ? Color.Red : Color.DarkRed);
    }
}
