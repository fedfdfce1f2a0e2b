/*
 * Spawns a Bonfire at this entity's position, lights it once a living player overlaps a rectangle
 * above it, and records that in a session flag so later loads start lit. Optionally it also spawns
 * a FemtoHelper CinematicText child, whose dialog comes from a literal text attribute or a named
 * dialog ID. Added creates both children and restores state from the flag. Update checks proximity
 * every frame and calls Light once. After that, UpdateText fades the text in and out with distance
 * through ApplyTextVisibility. Removed takes both children out together with this entity.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Celeste.Mod.FemtoHelper.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.MountTin;

/// <summary>
/// Костёр, который сам зажигается, когда игрок рядом, и необязательно показывает текст-вспышку
/// с плавным растворением.
/// </summary>
[CustomEntity("ProximityBonfire")]
public class ProximityBonfire : Entity {

    /// <summary>
    /// Used only while the flag is unset; a Smoking start also gets its light and bloom hidden in
    /// Added.
    /// </summary>
    private readonly Bonfire.Mode startMode;
    // флаг сессии по умолчанию — по уникальному Key данных сущности
    private readonly string flag;
    // зона зажигания по ширине/высоте, по центру по X, над позицией костра
    private readonly Rectangle area;

    /// <summary>
    /// Seconds for a full 0-to-1 fade; the 0.05 floor keeps the divisor in UpdateText above zero.
    /// </summary>
    private readonly float textFadeTime;
    // смещение текста по мере растворения: 1 - SineInOut(v)
    private readonly float textBob;
    // позиция текста — наверх от костра на textHeight
    private readonly Vector2 textPosition;
    /// <summary>
    /// Clamped to zero or more and handed to BonfireSound when the fire is lit.
    /// </summary>
    private readonly float lightVolume;

    private Bonfire bonfire;
    // горит ли — из флага сессии или только что загорелся
    private bool lit;

    private CinematicText text;
    /// <summary>
    /// Hidden until lit, PopUp while the text types itself out, then Proximity for the rest of the
    /// entity's life.
    /// </summary>
    private TextState textState = TextState.Hidden;
    /// <summary>
    /// Ranges from 0 to 1 and is moved by Calc.Approach toward 1 when the player is near and toward
    /// 0 when away.
    /// </summary>
    private float textVisibility;

    public ProximityBonfire(EntityData data, Vector2 offset, EntityID id)
        : base(data.Position + offset) {
        startMode = data.Enum("startMode", Bonfire.Mode.Unlit);
        string flagAttr = data.Attr("flag");
        // A blank or whitespace attribute falls back to a per-entity flag, so each bonfire
        // remembers its own state.
        flag = string.IsNullOrWhiteSpace(flagAttr) ? $"proximitybonfire_{id.Key}" : flagAttr;
        int areaW = Math.Max(8, data.Int("areaWidth", 56));
        int areaH = Math.Max(8, data.Int("areaHeight", 56));
        // With the default 56×56 the box spans X-28 to X+28 and Y-56 to Y; sizes below 8 are
        // raised to 8.
        area = new Rectangle((int)(Position.X - areaW / 2f), (int)(Position.Y - areaH),
            areaW, areaH);
        textFadeTime = Math.Max(0.05f, data.Float("textFadeTime", 0.6f));
        textBob = data.Float("textBob", 4f);
        textPosition = Position - new Vector2(0f, data.Float("textHeight", 32f));
        lightVolume = Math.Max(0f, data.Float("lightVolume", 3.5f));
        // No text entity is made when TextDialogID returns null, and every later text step checks
        // for that.
        if (TextDialogID (data, id) is { } textDialogID)
            text = CreateText(data, offset, id, textDialogID);
    }

    /// <summary>
    /// A literal text wins over textDialogID: it is written into the current language's Dialog and
    /// Cleaned tables under a key built from the level and entity ID, so CinematicText can look it
    /// up like any dialog line. Returns null when both attributes are blank.
    /// </summary>
    private static string TextDialogID(EntityData data, EntityID id) {
        string literal = data.Attr("text");
        if (!string.IsNullOrWhiteSpace (literal)) {
            string key = $"proximitybonfire_text_{id.Level}_{id.ID}".DialogKeyify();
            Dialog.Language.Dialog[key] = literal;
            Dialog.Language.Cleaned[key] = literal;
            return key;
        }
        string named = data.Attr("textDialogID");
        return string.IsNullOrWhiteSpace (named) ? null : named;
    }

    // дочерний текст — свежие EntityData для FemtoHelper/CinematicText, EntityID на миллион выше
    private CinematicText CreateText(EntityData data, Vector2 offset, EntityID id, string dialogID) {
        // Only the look and sound come from this entity's attributes; justification, wave shape,
        // depth and the -1 disappearTime are fixed here.
        var values = new Dictionary<string, object> {
            ["dialogID"] = dialogID,
            ["fontDataPath"] =
                data.Attr("textFontPath", "Graphics/FemtoHelper/PlutoniumText/Example.xml"),
            ["mainColor"] = data.Attr("textMainColor", "FFFFFFFF"),
            ["outlineColor"] =
                data.Attr("textOutlineColor", "000000FF"),
            ["scale"] = data.Float("textScale", 1f),
            ["speed"] = data.Float("textSpeed", 16f),
            ["textSound"] = data.Attr("textSound", "event:/FemtoHelper/example_text_sound"),
            ["layer"] = data.Attr("textLayer", "AboveFG"),
            ["wave"] = data.Bool("textWave", true),
            ["justifyX"] = 0.5f,
            ["justifyY"] = 0.5f,
            ["charOriginX"] = 0f,
            ["charOriginY"] = -2f,
            ["depth"] = -10000,
            ["phaseIncrement"] = 30f,
            ["waveSpeed"] = 2f,
            ["waveX"] = 0f,
            ["waveY"] = 1f,
            ["wavePhaseOffset"] = 0f,
            ["parallax"] = 1f,
            ["hudZoomSupport"] = true,
            ["activationTag"] = $"proximitybonfire_text_{id.Key}",
            ["nextTextTag"] = "",
            ["disappearTime"] = -1f,
        };
        // textPosition already includes offset, because Position was built from data.Position +
        // offset, so offset is subtracted to give room-local data again.
        return new CinematicText(new EntityData {
                Name = "FemtoHelper/CinematicText",
                Level = data.Level,
                ID = data.ID,
                Position = textPosition - offset,
                Nodes = Array.Empty<Vector2>(),
                Values = values,
            }, offset, new EntityID(id.Level, id.ID + 1000000));
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        // The flag is read before the bonfire is built, so a room reloaded after lighting starts
        // in Lit mode.
        lit = SceneAs<Level>().Session.GetFlag(flag);
        bonfire = new Bonfire(Position, lit ? Bonfire.Mode.Lit : startMode);
        scene.Add(bonfire);
        // Zeroing alpha on the light and bloom, where the bonfire has them, keeps an unlit smoking
        // fire dark.
        if (!lit && startMode == Bonfire.Mode.Smoking) {
            if (bonfire.Get<VertexLight>() is { } vertexLight)
                vertexLight.Alpha = 0f;
            if (bonfire.Get<BloomPoint>() is { } bloomPoint)
                bloomPoint.Alpha = 0f;
        }
        if (text is not null) {
            scene.Add(text);
            // An already lit fire skips the typing and goes straight to proximity fading.
            if (lit)
                ShowTextInstantly();
        }
    }

    public override void Removed(Scene scene) {
        // Both children were added to the scene separately, so they are removed here explicitly.
        bonfire?.RemoveSelf();
        text?.RemoveSelf();
        base.Removed(scene);
    }

    public override void Update() {
        base.Update();
        Player player = Scene.Tracker.GetEntity<Player>();
        // A dead player never counts as near; the test uses the player's collider against area.
        bool near = player != null && !player.Dead && player.CollideRect(area);
        // Because lit never goes back to false, Light runs at most once per entity.
        if (!lit && near)
            Light();
        if (text is not null)
            UpdateText(near);
    }

    private void Light() {
        lit = true;
        SceneAs<Level>().Session.SetFlag(flag);
        bonfire.Activated = true;
        // The mode switch runs inside the callback given to BonfireSound, along with lightVolume.
        BonfireSound.WithLightVolume(lightVolume, () => bonfire.SetMode(Bonfire.Mode.Lit));
        if (text is not null) {
            // Proximity fading waits until the typed text reports Finished.
            textState = TextState.PopUp;
            text.Enter();
        }
    }

    /// <summary>
    /// Marks the text as fully typed and starts at visibility 0, so the next UpdateText fades it in
    /// only if the player is near.
    /// </summary>
    private void ShowTextInstantly() {
        text.Entered = true;
        text.Activated = true;
        text.Finished = true;
        text.FinalStringLen = text.Str.Length;
        textVisibility = 0f;
        textState = TextState.Proximity;
        ApplyTextVisibility();
    }

    private void UpdateText(bool near) {
        switch (textState) {
        case TextState.Hidden:
            return;
        case TextState.PopUp:
            // Once typing ends, visibility jumps to 1 and the break falls through to the approach
            // below.
            if (!text.Finished)
                return;
            textVisibility = 1f;
            textState = TextState.Proximity;
            break;
        }
        float target = near ? 1f : 0f;
        textVisibility =
            Calc.Approach(textVisibility, target, Engine.DeltaTime / textFadeTime);
        ApplyTextVisibility();
    }

    private void ApplyTextVisibility() {
        text.DisappearPercent = textVisibility;
        // At visibility 1 the offset is 0; at 0 the text sits textBob pixels lower (4 by default),
        // easing between the two.
        text.Position = textPosition
            + Vector2.UnitY * textBob * (1f - Ease.SineInOut(textVisibility));
    }

    public override void DebugRender(Camera camera) {
        base.DebugRender(camera);
        // Orange once lit, gray before.
        Draw.HollowRect(area, lit ? Color.Orange : Color.Gray);
    }

    private enum TextState { Hidden, PopUp, Proximity }
}
