// Stand-in for FemtoHelper's cinematic text: types a dialog line out once it is entered.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FemtoHelper.Entities;

[CustomEntity("FemtoHelper/CinematicText")]
public class CinematicText : Entity {
    public bool Retriggerable;
    public bool Entered, Activated, Finished;
    public int FinalStringLen;
    public string Str;
    public string ActivationTag;
    // 0 hides the text, 1 shows it fully; the opacity is (1 - cos(pi * p)) / 2.
    public float DisappearPercent = 1f;
    public Coroutine ActualSequence;
    private readonly float speed;

    public CinematicText(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset) {
        Str = Dialog.Clean(data.Attr("dialogID"));
        speed = data.Float("speed", 16f);
        ActivationTag = data.Attr("activationTag");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake(Scene scene) {
        base.Awake(scene);
    }

    public void Enter() {
        if (Entered && !Retriggerable)
            return;
        Entered = Activated = true;
        ActualSequence?.RemoveSelf();
        Add(ActualSequence = new Coroutine(Sequence()));
    }

    private IEnumerator Sequence() {
        Finished = false;
        FinalStringLen = 0;
        float typed = 0f;
        while (FinalStringLen < Str.Length) {
            yield return null;
            typed += speed * Engine.DeltaTime;
            FinalStringLen = Math.Min(Str.Length, (int)typed);
        }
        Finished = true;
        ActualSequence = null;
    }

    // One 6x8 box per shown character.
    public override void Render() {
        base.Render();
        if (DisappearPercent <= 0f)
            return;
        Color color = Color.White * ((1f - MathF.Cos(MathF.PI * DisappearPercent)) / 2f);
        for (int i = 0; i < FinalStringLen; i++)
            Draw.Rect(X + i * 8f, Y, 6f, 8f, color);
    }
}
