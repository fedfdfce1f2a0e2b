// Stand-in for Monocle's coroutines, tweens, easers and math helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;

namespace Monocle;

// yield null waits a frame, a number waits that many seconds, an IEnumerator runs to its end first.
public class Coroutine : Component {
    public bool Finished { get; private set; }
    public bool RemoveOnComplete;
    private readonly Stack<IEnumerator> enumerators = new();
    private float waitTimer;

    public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
        enumerators.Push(functionCall);
        RemoveOnComplete = removeOnComplete;
    }

    public Coroutine(bool removeOnComplete = true) : base(false, false) {
        RemoveOnComplete = removeOnComplete;
        Finished = true;
    }

    public override void Update() {
        if (waitTimer > 0f) {
            waitTimer -= Engine.DeltaTime;
            return;
        }
        IEnumerator now = enumerators.Peek();
        if (now.MoveNext()) {
            if (now.Current is float seconds)
                waitTimer = seconds;
            else if (now.Current is int whole)
                waitTimer = whole;
            else if (now.Current is IEnumerator nested)
                enumerators.Push(nested);
            return;
        }
        enumerators.Pop();
        if (enumerators.Count > 0)
            return;
        Finished = true;
        Active = false;
        if (RemoveOnComplete)
            RemoveSelf();
    }

    public void Replace(IEnumerator functionCall) {
        enumerators.Clear();
        enumerators.Push(functionCall);
        waitTimer = 0f;
        Finished = false;
        Active = true;
    }
}

public class Tween : Component {
    /// <summary>
    /// Only two modes exist here, while Monocle also has Looping, YoyoOneshot and YoyoLooping.
    /// </summary>
    public enum TweenMode { Persist, Oneshot }

    public TweenMode Mode;
    public Ease.Easer Easer;
    public float Duration, TimeLeft, Percent, Eased;
    public Action<Tween> OnUpdate, OnComplete;

    private Tween() : base(false, false) { }

    public static Tween Create(TweenMode mode, Ease.Easer easer = null, float duration = 1f, bool start = false) {
        Tween tween = new Tween { Mode = mode, Easer = easer, Duration = duration };
        if (start)
            tween.Start();
        return tween;
    }

    public static Tween Set(Entity entity, TweenMode tweenMode, float duration, Ease.Easer easer, Action<Tween> onUpdate, Action<Tween> onComplete = null) {
        Tween tween = Create(tweenMode, easer, duration, true);
        tween.OnUpdate = onUpdate;
        tween.OnComplete = onComplete;
        entity.Add(tween);
        return tween;
    }

    public void Start() {
        TimeLeft = Duration;
        Percent = Eased = 0f;
        Active = true;
    }

    public override void Update() {
        TimeLeft -= Engine.DeltaTime;
        Percent = Duration <= 0f ? 1f : Math.Clamp(1f - TimeLeft / Duration, 0f, 1f);
        Eased = Easer?.Invoke(Percent) ?? Percent;
        OnUpdate?.Invoke(this);
        if (TimeLeft > 0f)
            return;
        Active = false;
        OnComplete?.Invoke(this);
        if (Mode == TweenMode.Oneshot)
            RemoveSelf();
    }
}

public static class Ease {
    public delegate float Easer(float t);

    public static readonly Easer CubeIn = t => t * t * t;
    public static readonly Easer CubeOut = t => 1f - CubeIn(1f - t);
    public static readonly Easer CubeInOut = t => t <= 0.5f ? CubeIn(t * 2f) / 2f : 1f - CubeIn((1f - t) * 2f) / 2f;
    public static readonly Easer SineInOut = t => (1f - MathF.Cos(MathF.PI * t)) / 2f;
}

public static class Calc {
    public static Random Random = new();

    public static float Approach(float val, float target, float maxMove)
        => val > target ? Math.Max(val - maxMove, target) : Math.Min(val + maxMove, target);

    public static Color HexToColor(string hex) {
        // int.Parse with HexNumber rejects a '#', so "#ff0000" throws here, while Monocle's
        // version skips a leading '#'.
        int Channel(int at) => int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber);
        return new Color(Channel(0), Channel(2), Channel(4));
    }
}

public struct SimpleCurve {
    public Vector2 Begin, End, Control;

    public SimpleCurve(Vector2 begin, Vector2 end, Vector2 control) {
        Begin = begin;
        End = end;
        Control = control;
    }

    public Vector2 GetPoint(float percent) {
        float rest = 1f - percent;
        return Begin * (rest * rest) + Control * (2f * rest * percent) + End * (percent * percent);
    }
}
