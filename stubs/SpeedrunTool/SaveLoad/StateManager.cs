// Stand-in for SpeedrunTool's state manager: loading a state only does its death bookkeeping.
using System.Runtime.CompilerServices;
using Celeste.Mod.SpeedrunTool.Extensions;

namespace Celeste.Mod.SpeedrunTool.SaveLoad;

public class StateManager {
    public static StateManager Instance = new();

    public bool LoadState(Level level) {
        UpdateTimeAndDeaths(level);
        return true;
    }

    // Loading a state while alive counts as a death; a dead player's death was already counted.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTimeAndDeaths(Level level) {
        if (!level.IsPlayerDead()) {
            level.Session.Deaths++;
            SaveData.Instance.AddDeath(level.Session.Area);
        }
    }
}
