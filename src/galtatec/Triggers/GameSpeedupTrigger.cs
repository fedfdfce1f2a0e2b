/*
 * Speeds up game time by speedFactor once the player inside the trigger has stood still with
 * Input.MoveY negative for waitTime seconds. Any movement, releasing the input or leaving the
 * trigger turns the speedup off again.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.galtatec.Triggers;

[CustomEntity("DrasarioDoesThingsForOthersThisTime/welmemex/GameSpeedupTrigger")]
public class GameSpeedupTrigger : Trigger
{
    public float WaitTime;
    private Vector2 lastPlayerPosition;
    private float countdown;
    private readonly TimeRateModifier timeRateModifier;

    public GameSpeedupTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        lastPlayerPosition = Vector2.Zero;
        WaitTime = data.Float("waitTime", 3f);

        // Defaults are a waitTime of 3 seconds and a speedFactor of 2; the modifier is a component
        // of the trigger and is switched only through Enabled below.
        Add(timeRateModifier = new TimeRateModifier(data.Float("speedFactor", 2f), false));
    }


    public override void OnEnter(Player player) {
        base.OnEnter(player);
        lastPlayerPosition = player.Position;
        countdown = WaitTime;
    }

    public override void OnStay(Player player)
    {
        // Positions must match exactly from frame to frame; for example, a WaitTime of 3 at 60
        // frames per second takes about 180 still frames before Enabled turns true.
        if (player.Position == lastPlayerPosition && Input.MoveY < 0f) {
            countdown -= Engine.DeltaTime;
            if (countdown <= 0) {
                timeRateModifier.Enabled = true;
            }
        }
        else {
            countdown = WaitTime;
            timeRateModifier.Enabled = false;
        }
        lastPlayerPosition = player.Position;
    }

    public override void OnLeave(Player player) {
        base.OnLeave(player);
        timeRateModifier.Enabled = false;
    }
}
