// Stand-in for SpeedrunTool's Celeste extensions: whether the level's player is dead.
namespace Celeste.Mod.SpeedrunTool.Extensions;

public static class CelesteExtensions {
    public static bool IsPlayerDead(this Level level) => level.Tracker.GetEntity<Player>() is not Player player || player.Dead;
}
