/*
 * Two marker entities change the pause menu, both called from the module's
 * OnCreatePauseMenuButtons handler. NoRetryController disables the Retry button.
 * SaveAndQuitController is kept unique and global. It relabels the save-and-quit buttons and makes
 * them record a checkpoint at the player's position before running their usual action. This
 * happens only if the player stands on safe ground when the menu is built.
 */
using System;
using System.Linq;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.galtatec.Entities {
    [Tracked]
    [CustomEntity("DrasarioDoesThingsForOthersThisTime/welmemex/NoRetryController")]
    public class NoRetryController : Entity {
        /// <summary>
        /// The button is found by comparing its label with the localized retry text, so a button
        /// relabelled elsewhere won't match and only an error is logged.
        /// </summary>
        public static void ModifyPauseMenu(Level level, TextMenu menu) {
            if (level.Tracker.GetEntity<NoRetryController>() is null) return;
            
            TextMenu.Button retryButton = menu.Items.Find(item => item is TextMenu.Button button && button.Label == Dialog.Clean("menu_pause_retry")) as TextMenu.Button;
            if (retryButton is null) {
                Logger.Error("welmemex", "couldnt find the retry button!");
                return;
            }
            retryButton.Disabled = true;

        }
    }

    [CustomEntity("GarviDex/welmemex/SaveAndQuitController")]
    [Tracked]
    public class SaveAndQuitController : Entity 
    {
        /// <summary>
        /// The global tag keeps the controller alive across room transitions within the level.
        /// </summary>
        public SaveAndQuitController(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Tag = (int)Tags.Global;
        }

        /// <summary>
        /// Removes every other instance when one is added, so the newest controller is the single
        /// one the tracker returns.
        /// </summary>
        public override void Added(Scene scene) {
            base.Added(scene);
            foreach (SaveAndQuitController controller in scene.Tracker.GetEntities<SaveAndQuitController>()) {
                if (controller == this) continue;
                controller.RemoveSelf();
            }
        }

        /// <summary>
        /// Clears JustRespawned on the player tracked at awake time; if no Player is tracked yet,
        /// nothing changes.
        /// </summary>
        public override void Awake(Scene scene) {
            base.Awake(scene);
            if (SceneAs<Level>().Tracker.GetEntity<Player>() is Player player) player.JustRespawned = false;
        }

        /// <summary>
        /// A null level or a missing player yields false; otherwise the answer is the player's
        /// OnSafeGround at the moment of the call.
        /// </summary>
        public static bool CanSaveAndQuitHere(Level level) {
            if (level is null) return false;
            if (level.Tracker.GetEntity<Player>() is not Player player) return false;
            return player.OnSafeGround;
        }

        /// <summary>
        /// Eligibility is decided once while the menu is built; the wrapped action runs later
        /// without checking safe ground again.
        /// </summary>
        public static void ModifyPauseMenu(Level level, TextMenu menu) {
            SaveAndQuitController controller = level?.Tracker.GetEntity<SaveAndQuitController>();
            Player player = level?.Tracker.GetEntity<Player>();
            if (controller is null || player is null || !CanSaveAndQuitHere(level)) return;

            foreach (TextMenu.Item item in menu.Items.Where(item => 
                item is TextMenu.Button button && 
                (button.Label == Dialog.Clean("menu_pause_savequit") || button.Label == Dialog.Clean("menu_JalnoTo_SaveAndQuitToMap")))) {
                if (item is not TextMenu.Button button) continue;
                // A button matching the standard save-and-quit text gets the welmemex "here"
                // label; the other matched button gets the to-map "here" label.
                button.Label = button.Label == Dialog.Clean("menu_pause_savequit") ? 
                    Dialog.Clean("welmemex_menu_pause_saveandquithere") : Dialog.Clean("welmemex_menu_pause_saveandquittomaphere");
                // The previous action is captured before Pressed replaces it, so the new action
                // can still run it after updating the session.
                Action orig = button.OnPressed;
                button.Pressed(() => {
                    Session session = level.Session;
                    session.HitCheckpoint = true;
                    // player is the instance captured when the menu was built, and its Position is
                    // read when the button is pressed.
                    session.RespawnPoint = player.Position;
                    session.UpdateLevelStartDashes();
                    orig();
                });
            }
        }
    }
}
