// Stand-in for the game's map, room and entity data, read from a JSON map file (the stand-in's own
// format, see README), and for the session and save data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Xna.Framework;

namespace Celeste;

public class EntityData {
    public int ID;
    public string Name;
    public LevelData Level;
    public Vector2 Position;
    public Vector2[] Nodes = Array.Empty<Vector2>();
    public int Width, Height;
    public Dictionary<string, object> Values = new();

    public string Attr(string key, string defaultValue = "")
        => Values.TryGetValue(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : defaultValue;

    public string String(string key, string defaultValue = "") => Attr(key, defaultValue);

    public float Float(string key, float defaultValue = 0f)
        => Values.TryGetValue(key, out object value) ? Convert.ToSingle(value, CultureInfo.InvariantCulture) : defaultValue;

    public int Int(string key, int defaultValue = 0)
        => Values.TryGetValue(key, out object value) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : defaultValue;

    public bool Bool(string key, bool defaultValue = false)
        => Values.TryGetValue(key, out object value) ? Convert.ToBoolean(value, CultureInfo.InvariantCulture) : defaultValue;

    public T Enum<T>(string key, T defaultValue) where T : struct
        => System.Enum.TryParse(Attr(key), true, out T value) ? value : defaultValue;
}

public class LevelData {
    public string Name;
    public Rectangle Bounds;
    public string Music, Ambience;
    public List<EntityData> Entities = new();
    public List<EntityData> Triggers = new();
}

public class MapData {
    public string SID;
    public List<LevelData> Levels = new();
    // The tags of each foreground parallax layer.
    public List<string[]> Foregrounds = new();

    /// <summary>
    /// An unknown room name throws here, because of First, while the game's MapData.Get gives null.
    /// </summary>
    public LevelData Get(string name) => Levels.First(level => level.Name == name);

    public static MapData Parse(JsonElement map) {
        MapData data = new MapData { SID = map.GetProperty("sid").GetString() };
        foreach (JsonElement room in map.GetProperty("rooms").EnumerateArray()) {
            LevelData level = new LevelData {
                Name = room.GetProperty("name").GetString(),
                Bounds = new Rectangle(room.GetProperty("x").GetInt32(), room.GetProperty("y").GetInt32(),
                    room.GetProperty("width").GetInt32(), room.GetProperty("height").GetInt32()),
                Music = room.TryGetProperty("music", out JsonElement music) ? music.GetString() : null,
                Ambience = room.TryGetProperty("ambience", out JsonElement ambience) ? ambience.GetString() : null,
            };
            level.Entities = Entities(room, "entities", level);
            level.Triggers = Entities(room, "triggers", level);
            data.Levels.Add(level);
        }
        if (map.TryGetProperty("foregrounds", out JsonElement foregrounds)) {
            foreach (JsonElement layer in foregrounds.EnumerateArray())
                data.Foregrounds.Add(layer.TryGetProperty("tag", out JsonElement tag) ? tag.GetString().Split(',') : Array.Empty<string>());
        }
        return data;
    }

    private static List<EntityData> Entities(JsonElement room, string key, LevelData level) {
        List<EntityData> list = new();
        if (!room.TryGetProperty(key, out JsonElement array))
            return list;
        foreach (JsonElement entity in array.EnumerateArray()) {
            EntityData data = new EntityData { Level = level };
            foreach (JsonProperty property in entity.EnumerateObject()) {
                JsonElement value = property.Value;
                switch (property.Name) {
                case "name": data.Name = value.GetString(); break;
                case "id": data.ID = value.GetInt32(); break;
                case "x": data.Position.X = value.GetSingle(); break;
                case "y": data.Position.Y = value.GetSingle(); break;
                case "width": data.Width = value.GetInt32(); break;
                case "height": data.Height = value.GetInt32(); break;
                case "nodes":
                    data.Nodes = value.EnumerateArray().Select(node => new Vector2(node[0].GetSingle(), node[1].GetSingle())).ToArray();
                    break;
                default:
                    data.Values[property.Name] = value.ValueKind switch {
                        JsonValueKind.Number => value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => value.ToString(),
                    };
                    break;
                }
            }
            list.Add(data);
        }
        return list;
    }
}

public struct EntityID : IEquatable<EntityID> {
    public string Level;
    public int ID;

    public EntityID(string level, int id) {
        Level = level;
        ID = id;
    }

    public string Key => Level + ":" + ID;

    public bool Equals(EntityID other) => Level == other.Level && ID == other.ID;
    public override bool Equals(object obj) => obj is EntityID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Level, ID);
}

public struct AreaKey {
    /// <summary>
    /// Holds only the SID, while the game's AreaKey holds an area ID and a mode.
    /// </summary>
    public string SID;

    public AreaKey(string sid) {
        SID = sid;
    }
}

public class PlayerInventory {
    public bool DreamDash = true;
}

public class Session {
    public AreaKey Area;
    public MapData MapData;
    // The current room's name.
    public string Level;
    public int Deaths;
    public int DeathsInCurrentLevel;
    public bool HitCheckpoint;
    public Vector2? RespawnPoint;
    public int Dashes = 1, DashesAtLevelStart;
    public PlayerInventory Inventory = new();
    public readonly HashSet<string> Flags = new();
    public readonly HashSet<EntityID> DoNotLoad = new();
    public AudioState Audio = new();

    public Session(MapData map) {
        MapData = map;
        Area = new AreaKey(map.SID);
        Level = map.Levels[0].Name;
    }

    public LevelData LevelData => MapData.Get(Level);

    public void SetFlag(string flag, bool setTo = true) {
        if (setTo)
            Flags.Add(flag);
        else
            Flags.Remove(flag);
    }

    public bool GetFlag(string flag) => Flags.Contains(flag);

    public void UpdateLevelStartDashes() => DashesAtLevelStart = Dashes;
}

public struct Assists {
    public bool Invincible;
}

public class SaveData {
    public static SaveData Instance = new();
    public Assists Assists;
    public int TotalDeaths;
    public readonly Dictionary<string, int> AreaDeaths = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDeath(AreaKey area) {
        TotalDeaths++;
        // Deaths per area are counted by SID in a plain dictionary here, while the game adds them
        // to its per-area, per-mode stats.
        AreaDeaths[area.SID] = AreaDeaths.GetValueOrDefault(area.SID) + 1;
    }
}
