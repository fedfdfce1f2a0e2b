// Stand-in for the Monocle engine's frame loop: a frame is the scene's Update, then its Render.
using Microsoft.Xna.Framework;

namespace Monocle;

public static class Engine {
    public static Scene Scene;
    public static float RawDeltaTime = 1f / 60f;
    // The scene sets this each frame from its enabled time rate modifiers.
    public static float TimeRate = 1f;
    public static float DeltaTime => RawDeltaTime * TimeRate;
    public static GraphicsDeviceManager Graphics = new();

    public static void Frame() {
        Scene.Update();
        Scene.Render();
    }
}
