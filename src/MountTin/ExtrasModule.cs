/*
 * The Everest module entry installs and removes this mod's hooks and event handlers, and keeps
 * streamed entities out of the normal level load.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.MountTin;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.MountTin;

public class ExtrasModule : EverestModule
{
    public override void Load()
    {
        Everest.Events.Level.OnLoadEntity += OnLoadEntity;
        BonfireSound.Load();
        MusicFader.Load();
        WindVolume.Load();
        AreaTitles.Load();
        DebrisVisibility.Load();
    }

    public override void Unload()
    {
        Everest.Events.Level.OnLoadEntity -= OnLoadEntity;
        BonfireSound.Unload();
        MusicFader.Unload();
        WindVolume.Unload();
        AreaTitles.Unload();
        DebrisVisibility.Unload();
    }

    private static bool OnLoadEntity(Level level, LevelData levelData, Vector2 offset, EntityData entityData)
    {
        // Returning true skips the entity at level load; streamed entities
        // are added later by the streaming controller.
        StreamingPlan plan = StreamingPlan.For(levelData);
        // Rooms without a plan load every entity as usual; in rooms with a plan, only the entities
        // it marks as streamed are skipped.
        return plan != null && plan.IsStreamed(entityData);
    }
}
