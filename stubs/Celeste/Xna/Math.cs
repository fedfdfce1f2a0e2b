// Stand-in for the XNA framework's math types: vectors, matrix, color, rectangle.
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework;

public struct Vector2 {
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 UnitY => new(0, 1);
    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public static Vector2 Normalize(Vector2 v) => v / v.Length();
    public static float Distance(Vector2 a, Vector2 b) => (a - b).Length();
    public static float DistanceSquared(Vector2 a, Vector2 b) { var d = a - b; return d.X * d.X + d.Y * d.Y; }
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public override bool Equals(object o) => o is Vector2 v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"{{X:{X} Y:{Y}}}";
}

public struct Vector3 {
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public Vector3(Vector2 v, float z) : this(v.X, v.Y, z) { }
}

public struct Matrix {
    public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;
    public static Matrix Identity => new() { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };
    public static Matrix CreateTranslation(Vector3 p) {
        var m = Identity;
        m.M41 = p.X; m.M42 = p.Y; m.M43 = p.Z;
        return m;
    }
    public static Matrix operator *(Matrix a, Matrix b) {
        float[] x = a.Cells(), y = b.Cells(), r = new float[16];
        for (int i = 0; i < 16; i++)
            for (int k = 0; k < 4; k++) r[i] += x[i / 4 * 4 + k] * y[k * 4 + i % 4];
        return new() {
            M11 = r[0], M12 = r[1], M13 = r[2], M14 = r[3], M21 = r[4], M22 = r[5], M23 = r[6], M24 = r[7],
            M31 = r[8], M32 = r[9], M33 = r[10], M34 = r[11], M41 = r[12], M42 = r[13], M43 = r[14], M44 = r[15]
        };
    }
    float[] Cells() => [M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44];
}

public struct Color {
    public byte R, G, B, A;
    public Color(int r, int g, int b, int a = 255) { R = Byte(r); G = Byte(g); B = Byte(b); A = Byte(a); }
    public Color(float r, float g, float b, float a = 1) : this((int)(r * 255), (int)(g * 255), (int)(b * 255), (int)(a * 255)) { }
    static byte Byte(float v) => (byte)Math.Clamp(v, 0, 255);
    public static Color operator *(Color c, float s) => new((int)(c.R * s), (int)(c.G * s), (int)(c.B * s), (int)(c.A * s));
    public static Color Red => new(255, 0, 0);
    public static Color DarkRed => new(139, 0, 0);
    public static Color Transparent => new(0, 0, 0, 0);
    public static Color White => new(255, 255, 255);
    public static Color LimeGreen => new(50, 205, 50);
    public static Color Orange => new(255, 165, 0);
    public static Color Gray => new(128, 128, 128);
    public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
    public static bool operator !=(Color a, Color b) => !(a == b);
    public override bool Equals(object o) => o is Color c && this == c;
    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
}

public struct Rectangle {
    public int X, Y, Width, Height;
    public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
    public int Left => X;
    public int Right => X + Width;
    public int Top => Y;
    public int Bottom => Y + Height;
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}

public static class MathHelper {
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
}

public class GraphicsDeviceManager {
    /// <summary>
    /// Needs no game and creates its device at once, unlike XNA, where the manager is built with a
    /// Game and has no device until one is created.
    /// </summary>
    public GraphicsDevice GraphicsDevice { get; } = new();
}
