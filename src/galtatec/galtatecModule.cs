using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Celeste.Mod.galtatec.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.galtatec;

/// <summary>
/// Registers the hooks behind the level pack's triggers and controllers; every hook added in Load
/// is removed again in Unload.
/// </summary>
public class galtatecModule : EverestModule {
    public static galtatecModule Instance { get; private set; }

    public override Type SettingsType => typeof(galtatecModuleSettings);
    public static galtatecModuleSettings Settings => (galtatecModuleSettings) Instance._Settings;

    public override Type SessionType => typeof(galtatecModuleSession);
    public static galtatecModuleSession Session => (galtatecModuleSession) Instance._Session;

    public override Type SaveDataType => typeof(galtatecModuleSaveData);
    public static galtatecModuleSaveData SaveData => (galtatecModuleSaveData) Instance._SaveData;

    public galtatecModule() {
        Instance = this;
        // use info logging to reduce spam in log files
        Logger.SetLogLevel(nameof(galtatecModule), LogLevel.Info);
    }

    public override void Load() {
        On.Celeste.Player.DashBegin += Player_DashBegin;

        Everest.Events.Level.OnCreatePauseMenuButtons += Level_OnCreatePauseMenuButtons;

        DisableFallEffectsController.Load();
        AlwaysZeroDeathsController.Load();
    }

    public override void Unload() {
        On.Celeste.Player.DashBegin -= Player_DashBegin;
        Everest.Events.Level.OnCreatePauseMenuButtons -= Level_OnCreatePauseMenuButtons;

        DisableFallEffectsController.Unload();
        AlwaysZeroDeathsController.Unload();
    }
    private static void Player_DashBegin(On.Celeste.Player.orig_DashBegin orig, Player self) {
        // hooking into the end of firstdashupdate didnt work because other map mods that (bc of unavoidable bugs) call firstdashupdate
        // started making the bounce controllers NO LONGER WORK so instead im doing it here
        if ((self.SceneAs<Level>()?.Tracker.CountEntities<DashBounceDisableController>() ?? 0) > 0) {
            self.varJumpTimer = 0;
        }
        
        // orig is called in both cases, so dashing itself is never blocked.
        orig(self);
    }
    private void Level_OnCreatePauseMenuButtons(Level level, TextMenu menu, bool minimal) {
        // implement the NoRetryController & SaveAndQuitController
        NoRetryController.ModifyPauseMenu(level, menu);
        SaveAndQuitController.ModifyPauseMenu(level, menu);
    }
}
