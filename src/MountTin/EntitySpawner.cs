/*
 * Builds an entity from map data, either through a registered loader or directly for a handful of
 * vanilla names. CanSpawn and Create must agree on that list of names.
 */
#pragma warning disable CS0618
using Celeste;
using Celeste.Mod.MountTin;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.MountTin;

public static class EntitySpawner
{
    public static bool CanSpawn(string name)
    {
        // Registered loaders first, then the vanilla kinds built here
        // directly.
        return Level.EntityLoaders.ContainsKey(name) || IsSupportedVanilla(name);
    }

    private static bool IsSupportedVanilla(string name)
    {
        switch (name) {
            case "jumpThru":
            case "spring":
            case "wallSpringLeft":
            case "wallSpringRight":
            case "dreamBlock":
            case "hanginglamp":
                return true;
        }
        return false;
    }

    /// <summary>
    /// Registered loaders take priority over the vanilla cases, so a loader for a name such as
    /// spring replaces the constructor below. Unknown names return null, which the streaming
    /// controller skips.
    /// </summary>
    public static Entity Create(Level level, LevelData levelData, Vector2 offset, EntityData data)
    {
        if (Level.EntityLoaders.TryGetValue(data.Name, out Level.EntityLoader loader)) {
            return loader(level, levelData, offset, data);
        }

        switch (data.Name) {
            case "jumpThru":
                return new JumpthruPlatform(data, offset);
            case "spring":
                return new Spring(data, offset, Spring.Orientations.Floor);
            case "wallSpringLeft":
                return new Spring(data, offset, Spring.Orientations.WallLeft);
            case "wallSpringRight":
                return new Spring(data, offset, Spring.Orientations.WallRight);
            case "dreamBlock":
                return new DreamBlock(data, offset);
            case "hanginglamp":
                // This constructor takes an absolute position, so data.Position is added to the
                // room offset; the other constructors take the offset alone.
                return new HangingLamp(data, offset + data.Position);
        }

        return null;
    }
}
