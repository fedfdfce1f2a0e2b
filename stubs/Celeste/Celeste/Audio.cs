// Stand-in for the game's audio (FMOD events that keep their path and volume; nothing is heard)
// and its dialog tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace FMOD.Studio {
    using System.Collections.Generic;

    public class EventInstance {
        public readonly string Path;
        public float Volume = 1f;
        public int Progress;

        public EventInstance(string path) {
            Path = path;
        }

        public readonly Dictionary<string, float> Parameters = new();

        /// <summary>
        /// These set a field and return nothing, where FMOD's setVolume and setParameterValue
        /// return a RESULT code.
        /// </summary>
        public void setVolume(float volume) => Volume = volume;
        public void setParameterValue(string name, float value) => Parameters[name] = value;
    }
}

namespace Celeste {
    using FMOD.Studio;

    public static class Audio {
        public static EventInstance CurrentMusicEventInstance, CurrentAmbienceEventInstance;
        // Every event played at a position, in order.
        public static readonly List<EventInstance> Played = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EventInstance Play(string path, Vector2 position) {
            EventInstance instance = new EventInstance(path);
            Played.Add(instance);
            return instance;
        }

        // The same event keeps playing; another one replaces it; none stops it.
        internal static EventInstance Switch(EventInstance current, string path)
            => string.IsNullOrEmpty(path) ? null : current?.Path == path ? current : new EventInstance(path);
    }

    public class AudioTrackState {
        public string Event;
        public int Progress;
    }

    public class AudioState {
        public AudioTrackState Music = new(), Ambience = new();

        public void Apply(bool forceSixteenthNoteHack = false) {
            Audio.CurrentMusicEventInstance = Audio.Switch(Audio.CurrentMusicEventInstance, Music.Event);
            if (Audio.CurrentMusicEventInstance != null)
                Audio.CurrentMusicEventInstance.Progress = Music.Progress;
            Audio.CurrentAmbienceEventInstance = Audio.Switch(Audio.CurrentAmbienceEventInstance, Ambience.Event);
        }
    }

    public static class SFX {
        // An event path stands for itself; anything else is unknown.
        public static string EventnameByHandle(string handle) => handle.StartsWith("event:/") ? handle : null;
    }

    public class Language {
        public Dictionary<string, string> Dialog = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Cleaned = new(StringComparer.OrdinalIgnoreCase);

        // Reads `key=text` lines; `#` starts a comment. Gives the keys it read.
        public List<string> Read(string path) {
            List<string> keys = new();
            foreach (string line in File.ReadAllLines(path)) {
                int split = line.IndexOf('=');
                if (line.TrimStart().StartsWith('#') || split < 0)
                    continue;
                string key = line[..split].Trim();
                Dialog[key] = Cleaned[key] = line[(split + 1)..].Trim();
                keys.Add(key);
            }
            return keys;
        }
    }

    public static class Dialog {
        public static Language Language = new();

        static Dialog() {
            Language.Read(Path.Combine(AppContext.BaseDirectory, "Content", "Dialog", "English.txt"));
        }

        public static string Clean(string name) => Language.Cleaned.TryGetValue(name, out string text) ? text : "{" + name + "}";
    }
}
