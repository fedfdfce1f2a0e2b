/*
 * Starts a rising blizzard wall when a player carrying a golden strawberry enters the trigger, and
 * fades in foreground parallax layers that share a tag. The trigger hides those layers when it is
 * added. On entry it sets an optional session flag, then either changes the horizontal speed of a
 * blizzard already in the level or creates one and attaches a coroutine to it that fades the
 * layers in. The blizzard rises from below the room, follows the camera sideways and draws through
 * a nested LavaRect subclass that renders pre-blurred blobs and wavy snow streaks. Touching it
 * kills the player unless invincibility is on or a golden berry is carried; with a berry, the
 * berry flies to a point set by the trigger's node and the blizzard fades out and removes itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;


namespace Celeste.Mod.galtatec.Entities;

/// <summary>
/// The trigger is used up on the first entry by a player carrying a golden strawberry. Without one,
/// entering it does nothing and it stays in place.
/// </summary>
[CustomEntity("GarviDex/welmemex/RisingBlizzardTrigger")]
public class RisingBlizzardTrigger : Trigger
{

    /// <summary>
    /// Vertical speed given to a new blizzard; negative values move it up, since Y grows downward.
    /// </summary>
    float speed;
    /// <summary>
    /// Tag that selects which foreground Parallax backdrops are hidden and later faded in.
    /// </summary>
    string tag;
    float fadeDuration;
    /// <summary>
    /// Passed to the blizzard as the sideways drift of its particles, in pixels per second.
    /// </summary>
    int horizontalSpeed;
    public string enableFlag;
    /// <summary>
    /// Vector from the trigger's center to its first node, later added to the player's center to
    /// pick where a detached berry lands.
    /// </summary>
    public Vector2 DetachOffset;

    /// <summary>
    /// Wave settings read by BlizzardRect.Render for the snow streaks: the spatial wavelength in
    /// pixels, a distance divided by HorizontalSpeed to get the time period, and the amplitude in
    /// pixels.
    /// </summary>
    public float WaveXWavelength;
    public float WaveTWavelength;
    public float WaveAmplitude;


    public RisingBlizzardTrigger(EntityData data, Vector2 offset) : base(data, offset)
    {
        speed = data.Float("RisingSpeed", -30f);
        tag = data.String("ParallaxTag", "blizzard");
        fadeDuration = data.Float("fadeDuration", 30f);
        horizontalSpeed = data.Int("HorizontalSpeed", -1200);
        enableFlag = data.Attr("enableFlag", "");

        WaveXWavelength = data.Float("waveXWavelength", 100f);
        WaveTWavelength = data.Float("waveTWavelength", 600f);
        WaveAmplitude = data.Float("waveAmplitude", 6f);

        // Node positions are room-relative, so adding offset moves the target into world space
        // before the world-space Center is subtracted. With no nodes FirstOrDefault yields
        // Vector2.Zero and the result is just offset minus Center.
        Vector2 target = data.Nodes.FirstOrDefault();
        DetachOffset = target + offset - Center;

    }

    public override void Added(Scene scene)
    {
        base.Added(scene);

        // Tagged layers start invisible so they appear only once a blizzard fades them in;
        // backdrops without tags are skipped by the null check.
        var parallaxes = (scene as Level)?.Foreground.Backdrops
            .Where(b => b is Parallax parallax && parallax.Tags != null && parallax.Tags.Contains(tag))
            .Select(x => (x as Parallax)).ToList();

        foreach (var item in parallaxes)
        {   
            item.Alpha = 0;
        }
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);

        // Everything below runs only for a player who leads a golden strawberry.
        bool hasGoldenBerry = player.Leader.Followers.Any(follower => follower.Entity is Strawberry berry && berry.Golden);
        if (hasGoldenBerry)
        {
            Level level = player.SceneAs<Level>();
            if (level == null) return;

            // check if there is a rising blizzard already
            RisingBlizzard blizzard = level.Tracker.GetEntity<RisingBlizzard>();
            // An empty enableFlag means no flag is set.
            if (enableFlag != "")
            {
                level.Session.SetFlag(enableFlag);
            }
            // With a blizzard already present, a later trigger only changes its drift speed; the
            // fade is not restarted and no second blizzard is added.
            if (blizzard != null)
            {
                blizzard.SetHorizontalSpeed(horizontalSpeed);
            }
            else
            {
                // The new blizzard keeps this trigger as its parent, so it still reads
                // DetachOffset and the wave settings after the trigger has removed itself.
                player.SceneAs<Level>()?.Add(blizzard = new RisingBlizzard(this, horizontalSpeed)
                {
                    Speed = speed,
                });

                var parallaxes = player.SceneAs<Level>()?.Foreground.Backdrops
                    .Where(b => b is Parallax parallax && parallax.Tags != null && parallax.Tags.Contains(tag))
                    .Select(x => (x as Parallax)).ToList();

                // The fade coroutine lives on the blizzard, not the trigger, because the trigger
                // removes itself right after; it runs from 0 to 1 with no delay.
                blizzard.Add(new Coroutine(Fade(parallaxes, 0f, 1f, fadeDuration, 0f), true));
            }

            RemoveSelf();
        }
    }

    /// <summary>
    /// Sets every given layer to from, yields delay to the coroutine, then moves alpha linearly
    /// toward to over duration seconds.
    /// </summary>
    IEnumerator Fade(List<Parallax> pa, float from, float to, float duration, float delay = 0f)
    {
        pa.ForEach(parallax => parallax.Alpha = from);

        yield return delay;

        // The fade is frame-driven with progress measured by DeltaTime / duration, so the default
        // fadeDuration of 30 takes 30 seconds to reach 1.
        for (float p = 0f; p < 1f; p += Engine.DeltaTime / duration)
        {
            pa.ForEach(parallax => parallax.Alpha = from + (to - from) * p);
            yield return null;
        }

        // The loop stops once p reaches 1 and can leave the last alpha short of to, so the end
        // value is written here.
        pa.ForEach(parallax => parallax.Alpha = to);
    }
    public override void DebugRender(Camera camera)
    {
        base.DebugRender(camera);
        // Red while collidable, dark red otherwise.
        Collider.Render(camera, Collidable ? Color.Red : Color.DarkRed);
    }

    /// <summary>
    /// LavaRect used as the visible blizzard body. It moves its particles sideways and draws every
    /// third one as a blurred blob and the rest as wave-tilted snow streaks.
    /// </summary>
    class BlizzardRect : LavaRect
    {
        /// <summary>
        /// Eight directions, normalized before use, along which copies of the blob are scattered.
        /// </summary>
        readonly Vector2[] offsets = [
            new(1, 0),
				new(-1, 0),
				new(0, 1),
				new(0, -1),
				new(1, 1),
				new(-1, 1),
				new(1, -1),
				new(-1, -1),
			];

        /// <summary>
        /// Five blob textures of growing size, built when the component is added and disposed by
        /// the owning blizzard when that is removed.
        /// </summary>
        RenderTarget2D[] pre_rendered_blurry_blobs;

        /// <summary>
        /// Multiplied into the center color and into every particle color; RisingBlizzard drives it
        /// from 1 to 0 while fading away.
        /// </summary>
        public float Opacity = 1f;
        public int HorizontalSpeed;

        RisingBlizzardTrigger parentTrigger;

        public BlizzardRect(RisingBlizzardTrigger parentTrigger, float width, float height, int step, int horizontalSpeed) : base(width, height, step)
        {
            HorizontalSpeed = horizontalSpeed;
            this.parentTrigger = parentTrigger;
        }

        public override void Added(Entity entity)
        {
            base.Added(entity);
            CreateBlurryTextures();
        }

        void CreateBlurryTextures()
        {

            // Each texture is drawn once by stacking eight faint copies of the blob at 5% white,
            // each pushed a random 0 to 24 pixels along one direction, which gives a soft blurred
            // shape.
            pre_rendered_blurry_blobs = new RenderTarget2D[5];

            MTexture blob = GFX.Game["particles/blob"];

            int extra_space = 25;
            for (int i = 0; i < 5; i++)
            {
                // The scale grows from 0.5 to 3.5 across the five textures, for example i = 2
                // gives 0.5 * 4 = 2. The 25 px margin on each side leaves room for the randomly
                // offset copies drawn below.
                Vector2 scale = new Vector2(.5f, .5f) * (1 + 1.5f * i);
                int textureWidth = (int)(blob.Width * scale.X + extra_space * 2);
                int textureHeight = (int)(blob.Height * scale.Y + extra_space * 2);
                pre_rendered_blurry_blobs[i] = new RenderTarget2D(Engine.Graphics.GraphicsDevice, textureWidth, textureHeight);
                Engine.Graphics.GraphicsDevice.SetRenderTarget(pre_rendered_blurry_blobs[i]);

                Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
                Draw.SpriteBatch.Begin();
                Vector2 origin = new Vector2(textureWidth / 2f, textureHeight / 2f);
                Color c = Color.White * .05f;
                foreach (var offset in offsets)
                    blob.DrawCentered(origin + Vector2.Normalize(offset) * Calc.Random.Next(0, extra_space), c, scale);
                Draw.SpriteBatch.End();
            }

            // Drawing returns to the back buffer once all five textures are filled.
            Engine.Graphics.GraphicsDevice.SetRenderTarget(null);

        }

        public void DisposeBlurryTextures()
        {
            foreach (var texture in pre_rendered_blurry_blobs)
                texture.Dispose();
        }

        public override void Update()
        {
            base.Update();
            for (int i = 0; i < bubbles.Length; i++)
            {
                // Adding Width before the modulo keeps X within 0..Width when the move is
                // negative. With Width 700, HorizontalSpeed -1200 and a 1/60 s frame, X 10 moves
                // by -20 and (10 - 20 + 700) % 700 = 690, so the particle wraps to the right edge.
                bubbles[i].Position.X = (bubbles[i].Position.X + HorizontalSpeed * Engine.DeltaTime + Width) % Width;
                // Particles whose index is not a multiple of 5 go back to the bottom once above 16
                // minus the wave height at their column. Those not a multiple of 3, the snow
                // streaks, also reset at 33. Indices that are multiples of 15 pass neither test.
                if ((i % 5 > 0 && bubbles[i].Position.Y < 16f - this.Wave((int)(bubbles[i].Position.X / SurfaceStep), Width)))
                    bubbles[i].Position.Y = Height - 1;
                if ((i % 3 > 0 && bubbles[i].Position.Y < 33f - this.Wave((int)(bubbles[i].Position.X / SurfaceStep), Width)))
                    bubbles[i].Position.Y = Height - 1;
            }
        }

        public override void Render()
        {
            // The gameplay sprite batch has to be closed before raw vertices are drawn and
            // reopened afterwards, so the two do not interleave.
            GameplayRenderer.End();

            // The vertex mesh is rebuilt only when dirty is set. CenterColor is scaled by Opacity
            // just for this rebuild and restored after it, so the fade does not compound across
            // rebuilds.
            if (dirty)
            {
                var oldCenter = CenterColor;
                CenterColor *= Opacity;
                Vector2 topLeft = Vector2.Zero;
                Vector2 topRight = topLeft + new Vector2(Width, 0.0f);
                Vector2 bottomLeft = topLeft + new Vector2(0.0f, Height);
                Vector2 bottomRight = topLeft + new Vector2(Width, Height);
                // Fade depth is capped at half of each side; with Fade 128 on a 700 by 400 rect it
                // stays 128 on both axes.
                Vector2 fadeSize = new Vector2(Math.Min(Fade, Width / 2f), Math.Min(Fade, Height / 2f));
                vertCount = 0;
                if (OnlyMode == OnlyModes.None)
                {
                    Edge(ref this.vertCount, topLeft, topRight, fadeSize.Y, fadeSize.X);
                    Edge(ref this.vertCount, topRight, bottomRight, fadeSize.X, fadeSize.Y);
                    Edge(ref this.vertCount, bottomRight, bottomLeft, fadeSize.Y, fadeSize.X);
                    Edge(ref this.vertCount, bottomLeft, topLeft, fadeSize.X, fadeSize.Y);
                    Quad(ref this.vertCount, topLeft + fadeSize, topRight + new Vector2(-fadeSize.X, fadeSize.Y), bottomRight - fadeSize, bottomLeft + new Vector2(fadeSize.X, -fadeSize.Y), CenterColor);
                }
                else if (OnlyMode == OnlyModes.OnlyTop)
                {
                    // RisingBlizzard sets OnlyTop, so only the top edge gets a fade strip and the
                    // quad fills the rest down to the bottom.
                    Edge(ref this.vertCount, topLeft, topRight, fadeSize.Y, 0.0f);
                    Quad(ref this.vertCount, topLeft + new Vector2(0.0f, fadeSize.Y), topRight + new Vector2(0.0f, fadeSize.Y), bottomRight, bottomLeft, CenterColor);
                }
                else if (OnlyMode == OnlyModes.OnlyBottom)
                {
                    Edge(ref this.vertCount, bottomRight, bottomLeft, fadeSize.Y, 0.0f);
                    Quad(ref this.vertCount, topLeft, topRight, bottomRight + new Vector2(0.0f, -fadeSize.Y), bottomLeft + new Vector2(0.0f, -fadeSize.Y), CenterColor);
                }

                dirty = false;
                CenterColor = oldCenter;
            }

            var camera = (Scene as Level).Camera;
            // Local position plus entity position gives the world-space origin. The camera matrix
            // maps it to the screen, and the half-pixel shift applies to the mesh only.
            var renderPos = Entity.Position + Position;
            var parallaxOffset = .5f;
            GFX.DrawVertices(Matrix.CreateTranslation(new Vector3(renderPos + new Vector2(parallaxOffset, parallaxOffset), 0)) * camera.Matrix, verts, vertCount);
            GameplayRenderer.Begin();

            var snow = GFX.Game["particles/snow"];
            for (int index = 0; index < bubbles.Length; ++index)
            {
                // Every third particle is drawn as a pre-blurred blob chosen by index % 5, so
                // index 6 uses texture 1. The rest are stretched snow streaks riding a travelling
                // sine wave.
                if (index % 3 == 0)
                {
                    var texture = pre_rendered_blurry_blobs[index % 5];
                    if (texture != null)
                        Draw.SpriteBatch.Draw(texture, renderPos + bubbles[index].Position, Color.White * Opacity);
                }
                else
                {
                    // The phase is index % 4 in radians, so neighbouring streaks are out of step.
                    int phi = index % 4;
                    float A = parentTrigger.WaveAmplitude;
                    float lambda = parentTrigger.WaveXWavelength;
                    // T is a time period taken from a distance divided by a speed. A
                    // HorizontalSpeed of 0 makes T infinite and omega zero, which freezes the wave
                    // over time, and the tilt below then takes no time term.
                    float T = parentTrigger.WaveTWavelength / HorizontalSpeed;
                    // With the defaults, k = 2π / 100 and T = 600 / -1200 = -0.5 s, so omega =
                    // -4π. The pattern repeats every 100 px and every half second.
                    float k = 2 * MathF.PI / lambda;
                    float omega = 2 * MathF.PI / T;

                    // y = A * sin(k * x - omega * t + phi)
                    float y = A * MathF.Sin(bubbles[index].Position.X * k - Scene.TimeActive * omega + phi);
                    // Partial derivatives of y along x and over time, used only for the tilt.
                    float d_y_x = A * k * MathF.Cos(bubbles[index].Position.X * k - Scene.TimeActive * omega + phi);
                    float d_y_t = -A * omega * MathF.Cos(bubbles[index].Position.X * k - Scene.TimeActive * omega + phi);

                    // The streak leans by the slope of the wave along x plus the angle of its
                    // vertical velocity over the sideways drift, so it follows its apparent path.
                    // The zero check avoids dividing by a zero speed.
                    float rotation = MathF.Atan(d_y_x) + MathF.Atan(HorizontalSpeed == 0 ? 0 : d_y_t / HorizontalSpeed);
                    // Scale 4 by 1 stretches the snow texture sideways; both particle alpha and
                    // Opacity dim it.
                    snow.DrawCentered(renderPos + bubbles[index].Position + Vector2.UnitY * y, Color.White * bubbles[index].Alpha * Opacity, new(4f, 1f), rotation);
                }
            }
        }
    }


    /// <summary>
    /// Tracked so that the trigger can find an existing instance through Tracker.GetEntity.
    /// </summary>
    [Tracked(false)]
    class RisingBlizzard : Entity
    {
        /// <summary>
        /// Surface and edge colors are multiplied by zero and become fully transparent, so only the
        /// center color, at half strength, shows.
        /// </summary>
        public static Color[] Colors = [Calc.HexToColor("37b9e7") * 0, Calc.HexToColor("edf7f3") * 0, Calc.HexToColor("edf7f3") * 0.5f];
        public float Speed = -30f;
        public Vector2? GoldenBerryTarget;
        public bool waiting;
        public float lerp;
        public BlizzardRect bottomRect;
        public float delay;
        public SoundSource loopSfx;

        bool fadingAway;
        RisingBlizzardTrigger parentTrigger;

        public RisingBlizzard(RisingBlizzardTrigger parent, int horizontalSpeed)
        {
            // The large negative depth draws it in front of most entities.
            Depth = -1000000;
            // The hitbox starts 50 px below the entity's top, under the top of the drawn rect.
            Collider = new Hitbox(680, 360, 0, 50);
            Visible = false;

            Add(new PlayerCollider(OnPlayer));

            Add(bottomRect = new BlizzardRect(parent, 700, 400, 4, horizontalSpeed));
            // The rect starts 40 px left of the entity; 4 is handed to LavaRect as its surface
            // step.
            bottomRect.Position = new Vector2(-40, 0);
            bottomRect.OnlyMode = LavaRect.OnlyModes.OnlyTop;
            bottomRect.SmallWaveAmplitude = 2;


            parentTrigger = parent;
        }

        public void SetHorizontalSpeed(int horizontalSpeed)
        {
            bottomRect.HorizontalSpeed = horizontalSpeed;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            // It starts just left of the room and 16 px below its bottom, so it rises into view
            // from below.
            X = SceneAs<Level>().Bounds.Left - 10; // wall
            Y = SceneAs<Level>().Bounds.Bottom + 16;
        }


        public override void Removed(Scene scene)
        {
            base.Removed(scene);
            // The blob textures are made for each blizzard, so they go with it.
            bottomRect.DisposeBlurryTextures();
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            Player player = Scene.Tracker.GetEntity<Player>();
            // A blizzard added while the player has just respawned waits instead of rising.
            if (player != null && player.JustRespawned)
            {
                waiting = true;
            }
        }

        public void OnPlayer(Player player)
        {
            if (fadingAway)
                return; // don't kill during fadeout

            // With the invincibility assist the player is bounced up and given a dash back, and
            // the blizzard is eased 48 px down over 0.4 s. A delay of 0.5 s blocks another bounce
            // and stops rising in Update until it runs out.
            if (SaveData.Instance.Assists.Invincible)
            {
                if (delay <= 0)
                {
                    float from = Y;
                    float to = Y + 48;
                    player.Speed.Y = -200;
                    player.RefillDash();
                    Tween.Set(this, Tween.TweenMode.Oneshot, .4f, Ease.CubeOut, t =>
                    {
                        Y = MathHelper.Lerp(from, to, t.Eased);
                    });
                    delay = .5f;
                    Audio.Play("event:/game/general/assist_screenbottom", player.Position);
                }
            }
            else
            {
                Follower goldenFollower = null;

                foreach (var follower in player.Leader.Followers)
                {
                    Strawberry berry = follower.Entity as Strawberry;
                    if (berry != null && berry.Golden)
                    {
                        goldenFollower = follower;
                        break;
                    }
                }

                // without the golden berry player dies
                if (goldenFollower == null)
                {
                    player.Die(-Vector2.UnitY);
                }
                else
                {
                    // The detach coroutine runs on a separate entity so it keeps going after this
                    // blizzard removes itself at the end of its fade.
                    Entity entity = new Entity();
                    entity.Add(new Coroutine(DetatchGoldenBerry(goldenFollower.Entity as Strawberry)));
                    Scene.Add(entity);

                    FadeAway();
                }

            }
        }

        public IEnumerator DetatchGoldenBerry(Strawberry berry)
        {
            Vector2 from = berry.Position;
            // The target is read before LoseFollower below clears the leader.
            Vector2 to = berry.Follower.Leader.Entity.Center + parentTrigger.DetachOffset;

            // The control point is the midpoint raised 64 px, so the berry arcs upward.
            SimpleCurve curve = new SimpleCurve(from, to, from + (to - from) * 0.5f + new Vector2(0f, -64f));
            Audio.Play("event:/new_content/game/10_farewell/strawberry_gold_detach", from);

            // During the flight the berry does not update or collide, and it will not return home
            // once lost.
            berry.Active = false;
            berry.Collidable = false;
            berry.ReturnHomeWhenLost = false;
            berry.Follower.Leader.LoseFollower(berry.Follower);

            float speed = 100f;
            float distance = Vector2.Distance(from, to);
            // t grows at 100 px per second, so the flight lasts distance / 100 seconds; a 200 px
            // trip takes 2 s, shaped by CubeOut. A zero distance skips the loop.
            for (float t = 0f; t < distance; t += speed * Engine.DeltaTime)
            {
                berry.Position = curve.GetPoint(Ease.CubeOut(t / distance));
                yield return null;
            }

            berry.Active = true;
            berry.Collidable = true;
        }

        public void FadeAway()
        {
            // fadingAway stops OnPlayer from killing and makes Update sink the blizzard at half
            // speed.
            fadingAway = true;
            Tween fade = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeInOut, 2f, start: true);
            fade.OnUpdate = delegate (Tween tween)
            {
                bottomRect.Opacity = 1 - tween.Eased;

                bottomRect.dirty = true; // refill verts

            };
            // When the 2 s tween ends, the rect and the blizzard are removed, and Removed disposes
            // the blob textures.
            fade.OnComplete = delegate (Tween tween)
            {
                bottomRect.RemoveSelf();
                RemoveSelf();
            };
            Add(fade);
        }

        public override void Update()
        {
            delay -= Engine.DeltaTime;
            // X tracks the camera's left edge so the body moves sideways with the view.
            X = SceneAs<Level>().Camera.X;
            Player player = Scene.Tracker.GetEntity<Player>();
            base.Update();
            Visible = true;
            // While waiting, the blizzard closes in on a point 32 px below a just-respawned player
            // at 32 px per second. It starts rising once the player is gone or no longer just
            // respawned.
            if (waiting)
            {
                if (player != null && player.JustRespawned)
                {
                    Y = Calc.Approach(Y, player.Y + 32f, 32f * Engine.DeltaTime);
                }
                if (player == null || !player.JustRespawned)
                {
                    waiting = false;
                }
            }
            else if (delay <= 0)
            {
                // With the default Speed of -30 it rises 30 px per second; while fading away the
                // factor -0.5 makes it sink at 15 px per second.
                Y += Speed * Engine.DeltaTime * (fadingAway ? -0.5f : 1f);
            }
            lerp = Calc.Approach(lerp, 0f, Engine.DeltaTime * 4f);
            // These values are written every frame, so they hold while the entity updates. Render
            // scales CenterColor by Opacity only during a mesh rebuild.
            bottomRect.SurfaceColor = Colors[0];
            bottomRect.EdgeColor = Colors[1];
            bottomRect.CenterColor = Colors[2];
            bottomRect.Spikey = 0f;
            bottomRect.UpdateMultiplier = 1f;
            bottomRect.Fade = 128;
            bottomRect.BigWaveAmplitude = 0;
            bottomRect.SmallWaveAmplitude = 0;
        }
    }
}
