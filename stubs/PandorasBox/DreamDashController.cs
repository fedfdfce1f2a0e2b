// Stand-in for Pandora's Box's dream dash controller: gives dream block particles its colours.
using System;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.PandorasBox;

[CustomEntity("pandorasBox/dreamDashController")]
public class DreamDashController : Entity {
    private static readonly FieldInfo particlesField = typeof(DreamBlock).GetField("particles", BindingFlags.Instance | BindingFlags.NonPublic);

    public bool OverrideColors;
    private readonly Color[] colors;

    public DreamDashController(EntityData data, Vector2 offset) : base(data.Position + offset) {
        OverrideColors = data.Bool("overrideColors");
        colors = data.Attr("colors", "ffffff").Split(',', StringSplitOptions.TrimEntries).Select(Calc.HexToColor).ToArray();
    }

    // The particles are structs, so each is changed in place in the block's own array.
    private void changeDreamBlockParticleColors(DreamBlock dreamBlock) {
        DreamBlock.DreamParticle[] particles = (DreamBlock.DreamParticle[])particlesField.GetValue(dreamBlock);
        for (int i = 0; i < particles.Length; i++)
            particles[i].Color = colors[i % colors.Length];
    }
}
