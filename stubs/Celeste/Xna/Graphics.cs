// Stand-in for the XNA framework's graphics: accepts calls and draws nothing (no GL device here).
using System;

namespace Microsoft.Xna.Framework.Graphics;

public class Texture2D : IDisposable {
    public int Width, Height;
    public bool IsDisposed { get; private set; }
    public Texture2D(GraphicsDevice device, int width, int height) { Width = width; Height = height; }
    public void Dispose() => IsDisposed = true;
}

public class RenderTarget2D : Texture2D {
    public RenderTarget2D(GraphicsDevice device, int width, int height) : base(device, width, height) { }
}

public class GraphicsDevice {
    public RenderTarget2D RenderTarget { get; private set; }
    public void SetRenderTarget(RenderTarget2D target) => RenderTarget = target;
    public void Clear(Color color) { }
}

public class SpriteBatch {
    public bool Begun { get; private set; }
    public SpriteBatch(GraphicsDevice device) { }
    public void Begin() {
        if (Begun) throw new InvalidOperationException("Begin called twice without End.");
        Begun = true;
    }
    public void End() {
        if (!Begun) throw new InvalidOperationException("End called without Begin.");
        Begun = false;
    }
    /// <summary>
    /// Draws nothing and only counts the call in Monocle.Draw.Calls; unlike XNA, it does not throw
    /// when Begin has not been called first.
    /// </summary>
    public void Draw(Texture2D texture, Vector2 position, Color color) => Monocle.Draw.Calls++;
}

public struct VertexPositionColor {
    public Vector3 Position;
    public Color Color;
    public VertexPositionColor(Vector3 position, Color color) { Position = position; Color = color; }
}
