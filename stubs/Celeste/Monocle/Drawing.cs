// Stand-in for the Monocle engine's drawing helpers: nothing is rendered, each draw call is counted.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public static class Draw {
    public static int Calls;
    public static SpriteBatch SpriteBatch = new(new GraphicsDevice());
    public static void Rect(float x, float y, float w, float h, Color color) => Calls++;
    public static void Line(Vector2 from, Vector2 to, Color color) => Calls++;
    public static void Circle(Vector2 position, float radius, Color color, int resolution) => Calls++;
    public static void HollowRect(float x, float y, float w, float h, Color color) => Calls++;
    public static void HollowRect(Rectangle rect, Color color) => Calls++;
}

public class MTexture {
    public int Width, Height;
    public Texture2D Texture;
    public MTexture(int width, int height) { Width = width; Height = height; Texture = new(null, width, height); }
    /// <summary>
    /// Scale is not passed on here, while Monocle draws the texture scaled about its centre.
    /// </summary>
    public void DrawCentered(Vector2 position, Color color, Vector2 scale) => Draw.SpriteBatch.Draw(Texture, position, color);
    // A rotation that is not a number turns the quad's corners into NaN, so nothing shows.
    public void DrawCentered(Vector2 position, Color color, Vector2 scale, float rotation) {
        if (!float.IsNaN(rotation))
            Draw.SpriteBatch.Draw(Texture, position, color);
    }
}

public class Atlas {
    readonly Dictionary<string, MTexture> textures = [];
    public MTexture this[string path] => textures.TryGetValue(path, out var t) ? t : textures[path] = new(8, 8);
}

public static class GFX {
    public static Atlas Game = new();
    public static void DrawVertices(Matrix matrix, VertexPositionColor[] vertices, int vertexCount) => Draw.Calls++;
}

public class Camera {
    public Vector2 Position;
    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    /// <summary>
    /// The view is a fixed 320 by 180 with no zoom, origin or rotation, all of which Monocle's
    /// camera applies.
    /// </summary>
    public float Left => X;
    public float Right => X + 320;
    public float Top => Y;
    public float Bottom => Y + 180;
    public Matrix Matrix => Matrix.CreateTranslation(new Vector3(-Position, 0));
}
