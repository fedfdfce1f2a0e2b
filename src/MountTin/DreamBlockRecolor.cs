/*
 * Queues dream blocks as they spawn, and on each Update asks a controller entity, found by type
 * name, to recolor the particles of each queued block whose private player-has-dream-dash field is
 * true. Members are looked up by reflection and cached statically, while the controller is cached
 * per instance. When there is no usable controller, the whole queue is dropped.
 */
#pragma warning disable CS0618
using System.Collections.Generic;
using System.Reflection;
using Celeste;
using Monocle;

namespace Celeste.Mod.MountTin;

public class DreamBlockRecolor
{
    private const string ControllerTypeName = "Celeste.Mod.PandorasBox.DreamDashController";

    private static readonly FieldInfo particlesField = typeof(DreamBlock).GetField("particles", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo hasDreamDashField = typeof(DreamBlock).GetField("playerHasDreamDash", BindingFlags.Instance | BindingFlags.NonPublic);
    private static MethodInfo recolorMethod;
    private static FieldInfo overrideColorsField;

    private readonly List<DreamBlock> pending = new List<DreamBlock>();
    private Entity controller;
    private bool searched;

    public void Add(DreamBlock block)
    {
        pending.Add(block);
    }

    public void Update(Scene scene)
    {
        if (pending.Count == 0) {
            return;
        }
        Entity ctrl = FindController(scene);
        if (ctrl == null) {
            pending.Clear();
            return;
        }
        // The loop runs backward so RemoveAt does not skip entries. Blocks out of the scene, or
        // with a null particles field, stay queued and are tried again next frame; the rest are
        // removed whether or not they were recolored.
        for (int i = pending.Count - 1; i >= 0; i--) {
            DreamBlock block = pending[i];
            if (block.Scene == null) {
                continue;
            }
            if (particlesField?.GetValue(block) == null) {
                continue;
            }
            object has = hasDreamDashField?.GetValue(block);
            if (has is bool && (bool) has) {
                recolorMethod.Invoke(ctrl, new object[] { block });
            }
            pending.RemoveAt(i);
        }
    }

    private Entity FindController(Scene scene)
    {
        if (controller != null && controller.Scene == scene) {
            return controller;
        }
        // Once a search has found nothing, this instance returns null from then on, even in a
        // later scene.
        if (searched && controller == null) {
            return null;
        }
        searched = true;
        controller = null;
        foreach (Entity e in scene.Entities) {
            if (e.GetType().FullName != ControllerTypeName) {
                continue;
            }
            if (recolorMethod == null) {
                recolorMethod = e.GetType().GetMethod("changeDreamBlockParticleColors", BindingFlags.Instance | BindingFlags.NonPublic);
            }
            if (overrideColorsField == null) {
                overrideColorsField = e.GetType().GetField("OverrideColors", BindingFlags.Instance | BindingFlags.Public);
            }
            if (recolorMethod == null) {
                // Only the first entity of the controller type is checked, and it is used only if
                // the recolor method exists and OverrideColors is true.
                break;
            }
            object enabled = overrideColorsField?.GetValue(e);
            if (!(enabled is bool && (bool) enabled)) {
                break;
            }
            controller = e;
            break;
        }
        return controller;
    }
}
