// Stand-in for FemtoHelper's cinematic text trigger: enters (or stops) the texts with its tag.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Celeste.Mod.FemtoHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FemtoHelper.Triggers;

[CustomEntity("FemtoHelper/CinematicTextTrigger")]
public class CinematicTextTrigger : Trigger {
    public string ActivationTag;
    public bool StopText;
    public List<CinematicText> List = new();

    public CinematicTextTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        ActivationTag = data.Attr("activationTag");
        StopText = data.Bool("stopText");
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        List = scene.Entities.OfType<CinematicText>().ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStay(Player player) {
        base.OnStay(player);
        foreach (CinematicText text in List.Where(text => text.ActivationTag == ActivationTag)) {
            if (StopText) {
                text.ActualSequence?.RemoveSelf();
                text.ActualSequence = null;
            } else if (!text.Entered || text.Retriggerable && text.ActualSequence == null) {
                text.Enter();
            }
        }
    }
}
