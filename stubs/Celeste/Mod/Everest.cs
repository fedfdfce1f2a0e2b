// Stand-in for the game's mod loader: modules, their settings/session/save data, the events the
// mods attach to, [CustomEntity] registration, mod dialog, and the logger.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod {
    public abstract class EverestModule {
        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;
        public EverestModuleSettings _Settings;
        public EverestModuleSession _Session;
        public EverestModuleSaveData _SaveData;

        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleSettings { }
    public class EverestModuleSession { }
    public class EverestModuleSaveData { }

    public static class Everest {
        public static class Events {
            public static class Level {
                public delegate void CreatePauseMenuButtonsHandler(global::Celeste.Level level, TextMenu menu, bool minimal);
                public delegate bool LoadEntityHandler(global::Celeste.Level level, LevelData levelData, Vector2 offset, EntityData entityData);
                public delegate void ExitHandler(global::Celeste.Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow);
                public delegate void LoadLevelHandler(global::Celeste.Level level, Player.IntroTypes playerIntro, bool isFromLoader);

                public static event CreatePauseMenuButtonsHandler OnCreatePauseMenuButtons;
                public static event LoadEntityHandler OnLoadEntity;
                public static event ExitHandler OnExit;
                public static event LoadLevelHandler OnLoadLevel;

                internal static void CreatePauseMenuButtons(global::Celeste.Level level, TextMenu menu, bool minimal)
                    => OnCreatePauseMenuButtons?.Invoke(level, menu, minimal);

                // True when a handler took the entity, so the level doesn't load it.
                internal static bool LoadEntity(global::Celeste.Level level, LevelData levelData, Vector2 offset, EntityData entityData)
                    => OnLoadEntity?.GetInvocationList().Cast<LoadEntityHandler>().Any(handler => handler(level, levelData, offset, entityData)) ?? false;

                internal static void Exit(global::Celeste.Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow)
                    => OnExit?.Invoke(level, exit, mode, session, snow);

                internal static void LoadLevel(global::Celeste.Level level, Player.IntroTypes playerIntro, bool isFromLoader)
                    => OnLoadLevel?.Invoke(level, playerIntro, isFromLoader);
            }
        }

        public static class Loader {
            private static readonly Dictionary<Assembly, (EverestModule Module, List<string> Ids, List<string> DialogKeys)> loaded = new();
            private static readonly HashSet<string> dialogFiles = new();

            // Creates the assembly's module with its data objects and loads it, registers its
            // [CustomEntity] classes and reads the Dialog/English.txt beside it (once per file).
            public static EverestModule LoadMod(Assembly assembly) {
                Type moduleType = assembly.GetTypes().FirstOrDefault(type => type.IsSubclassOf(typeof(EverestModule)) && !type.IsAbstract);
                EverestModule module = moduleType == null ? null : (EverestModule)Activator.CreateInstance(moduleType);
                if (module != null) {
                    module._Settings = Create<EverestModuleSettings>(module.SettingsType);
                    module._Session = Create<EverestModuleSession>(module.SessionType);
                    module._SaveData = Create<EverestModuleSaveData>(module.SaveDataType);
                    module.Load();
                }
                List<string> ids = new();
                foreach (Type type in assembly.GetTypes()) {
                    foreach (CustomEntityAttribute attribute in type.GetCustomAttributes<CustomEntityAttribute>()) {
                        // Each ID string is used whole as the loader key here, while Everest also
                        // reads an ID written as "name = Method" and builds the entity with that
                        // static method.
                        foreach (string id in attribute.IDs) {
                            Level.EntityLoaders[id] = EntityLoader(type);
                            ids.Add(id);
                        }
                    }
                }
                string dialog = DialogFile(assembly);
                // Only an English file beside the assembly is read here, while Everest reads each
                // language's dialog file from the mod's Dialog folder.
                List<string> keys = File.Exists(dialog) && dialogFiles.Add(dialog) ? Dialog.Language.Read(dialog) : new();
                loaded[assembly] = (module, ids, keys);
                return module;
            }

            public static void UnloadMod(Assembly assembly) {
                if (!loaded.Remove(assembly, out var mod))
                    return;
                mod.Module?.Unload();
                foreach (string id in mod.Ids)
                    Level.EntityLoaders.Remove(id);
                if (mod.DialogKeys.Count > 0)
                    dialogFiles.Remove(DialogFile(assembly));
                foreach (string key in mod.DialogKeys) {
                    Dialog.Language.Dialog.Remove(key);
                    Dialog.Language.Cleaned.Remove(key);
                }
            }

            private static string DialogFile(Assembly assembly) => Path.Combine(Path.GetDirectoryName(assembly.Location), "Dialog", "English.txt");

            private static T Create<T>(Type type) where T : class => type == null ? null : (T)Activator.CreateInstance(type);

            // Constructed with (EntityData, Vector2 offset, EntityID), (EntityData, Vector2) or no
            // arguments, whichever the class has.
            private static Level.EntityLoader EntityLoader(Type type) {
                ConstructorInfo withId = type.GetConstructor([typeof(EntityData), typeof(Vector2), typeof(EntityID)]);
                ConstructorInfo withOffset = type.GetConstructor([typeof(EntityData), typeof(Vector2)]);
                ConstructorInfo plain = type.GetConstructor(Type.EmptyTypes);
                return (level, levelData, offset, data) => (Entity)(
                    withId?.Invoke([data, offset, new EntityID(levelData.Name, data.ID)])
                    ?? withOffset?.Invoke([data, offset])
                    ?? plain.Invoke(null));
            }
        }
    }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    // Writes `[tag] message` lines to the console, leaving out those below the tag's level.
    public static class Logger {
        private static readonly Dictionary<string, LogLevel> levels = new();

        public static void SetLogLevel(string tag, LogLevel level) => levels[tag] = level;

        public static void Log(LogLevel level, string tag, string message) {
            if (level >= levels.GetValueOrDefault(tag, LogLevel.Verbose))
                Console.WriteLine($"[{tag}] {message}");
        }

        public static void Info(string tag, string message) => Log(LogLevel.Info, tag, message);
        public static void Error(string tag, string message) => Log(LogLevel.Error, tag, message);
    }

    public static class DialogExtensions {
        // Makes a dialog key: what isn't a letter or digit becomes '_'.
        public static string DialogKeyify(this string text) => new string(text.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    }
}

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEntityAttribute : Attribute {
        public string[] IDs;

        public CustomEntityAttribute(params string[] ids) {
            IDs = ids;
        }
    }
}
