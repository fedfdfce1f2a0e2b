// Stand-in for the game's lava rectangle: a wavy-edged coloured mesh with rising bubbles. The
// mesh is built into verts for GFX.DrawVertices; nothing is really drawn.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste;

public class LavaRect : Component {
    public enum OnlyModes { None, OnlyTop, OnlyBottom }

    public struct Bubble {
        public Vector2 Position;
        public float Speed;
        public float Alpha;
    }

    public Vector2 Position;
    public float Width, Height;
    public int SurfaceStep;
    /// <summary>
    /// Stored but never read in this stub; in the game it limits the mesh to the top edge or the
    /// bottom edge.
    /// </summary>
    public OnlyModes OnlyMode;
    public Color SurfaceColor, EdgeColor, CenterColor;
    public float Fade = 16f, Spikey, UpdateMultiplier = 1f, BigWaveAmplitude = 4f, SmallWaveAmplitude = 2f;
    public Bubble[] bubbles;
    public VertexPositionColor[] verts;
    public int vertCount;
    public bool dirty = true;
    private float timer;

    public LavaRect(float width, float height, int step) : base(true, true) {
        Width = width;
        Height = height;
        SurfaceStep = step;
        verts = new VertexPositionColor[((int)((width + height) * 2f / step) + 8) * 6];
        bubbles = new Bubble[(int)(width * height * 0.0005f)];
        for (int i = 0; i < bubbles.Length; i++) {
            bubbles[i].Position = new Vector2(Calc.Random.Next((int)width), Calc.Random.Next((int)height));
            bubbles[i].Speed = 8f + Calc.Random.Next(16);
            bubbles[i].Alpha = 0.5f + Calc.Random.Next(50) / 100f;
        }
    }

    // The surface's offset at a step along an edge of the given length.
    public float Wave(int step, float length) {
        float x = step * SurfaceStep;
        return SmallWaveAmplitude * MathF.Sin(x * 0.25f + timer * 4f) + BigWaveAmplitude * MathF.Sin(x * 0.05f + timer + length);
    }

    public override void Update() {
        timer += UpdateMultiplier * Engine.DeltaTime;
        for (int i = 0; i < bubbles.Length; i++) {
            bubbles[i].Position.Y -= bubbles[i].Speed * UpdateMultiplier * Engine.DeltaTime;
            if (bubbles[i].Position.Y < 0f)
                bubbles[i].Position.Y = Height - 1;
        }
        dirty = true;
    }

    // A strip along a to b, fading from the surface colour to the centre colour over fade.
    public void Edge(ref int index, Vector2 a, Vector2 b, float fade, float insetFade) {
        float length = (a - b).Length();
        Vector2 along = (b - a) / Math.Max(length, 1f);
        Vector2 inward = new Vector2(-along.Y, along.X);
        int steps = Math.Max(1, (int)(length / SurfaceStep));
        for (int i = 0; i < steps; i++) {
            Vector2 from = a + along * (i * length / steps) + inward * Wave(i, length);
            Vector2 to = a + along * ((i + 1) * length / steps) + inward * Wave(i + 1, length);
            Quad(ref index, from, to, to + inward * fade, from + inward * fade, SurfaceColor, SurfaceColor, CenterColor, CenterColor);
        }
    }

    public void Quad(ref int index, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
        => Quad(ref index, a, b, c, d, color, color, color, color);

    private void Quad(ref int index, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color ac, Color bc, Color cc, Color dc) {
        if (index + 6 > verts.Length)
            Array.Resize(ref verts, verts.Length * 2);
        verts[index++] = new VertexPositionColor(new Vector3(a, 0f), ac);
        verts[index++] = new VertexPositionColor(new Vector3(b, 0f), bc);
        verts[index++] = new VertexPositionColor(new Vector3(c, 0f), cc);
        verts[index++] = new VertexPositionColor(new Vector3(a, 0f), ac);
        verts[index++] = new VertexPositionColor(new Vector3(c, 0f), cc);
        verts[index++] = new VertexPositionColor(new Vector3(d, 0f), dc);
    }
}
