/*
 * Runs the client's frame loop around a shared World. Update turns cursor offsets into yaw and
 * pitch while the window has focus, latches one-shot presses into _edges, and steps the World at a
 * fixed tick rate with the local player's input. It then ages the client-only tracers, particles,
 * damage numbers, shake and hit marker. Draw rebuilds an opaque and a translucent vertex list
 * every frame from the arena, each player, tracers, particles and numbers, and flushes them in
 * that order before drawing the HUD. _player is assigned in Initialize, which Game runs before the
 * first Update or Draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GameSim;

namespace Client;

public sealed partial class ClientGame : Game
{
    /// <summary>
    /// Radians of turn per pixel the cursor strays from the window centre: 100 px to the right
    /// lowers yaw by 0.35.
    /// </summary>
    private const float MouseSensitivity = 0.0035f;
    /// <summary>
    /// Metres along the eye's line to the point the offset camera looks at, so the screen centre
    /// lies on the shot line at that distance.
    /// </summary>
    private const float AimDistance = 12f;
    /// <summary>
    /// Picked by Id modulo the length, so Id 3 gets the same colour as Id 0.
    /// </summary>
    private static readonly Color[] PlayerColors = { new(90, 150, 255), new(235, 90, 90), new(230, 170, 60) };

    private readonly GraphicsDeviceManager _graphics;
    private BasicEffect _effect = null!;
    private SpriteBatch _sprites = null!;
    private Texture2D _white = null!;
    private readonly Random _rng = new();

    /// <summary>
    /// Internal so tests can step it and read its players directly.
    /// </summary>
    internal World _world = null!;
    private float _yaw, _pitch;
    /// <summary>
    /// Both vertex lists are cleared and refilled in each Draw; tests read them after a frame.
    /// </summary>
    internal readonly List<VertexPositionColor> _dyn = new();
    internal readonly List<VertexPositionColor> _dynAlpha = new();
    internal readonly List<Tracer> _tracers = new();
    internal readonly List<Particle> _particles = new();
    internal readonly List<DamageNumber> _numbers = new();
    /// <summary>
    /// Per-player drawing state keyed by player Id, created the first time Draw meets that player.
    /// </summary>
    internal readonly Dictionary<int, CharVis> _vis = new();
    /// <summary>
    /// Seconds left to show the red hit cross; Update counts it down to zero.
    /// </summary>
    internal float _hitMarker;
    /// <summary>
    /// Size of the random camera jitter in world units; Update damps it toward zero.
    /// </summary>
    private float _shake;

    private PlayerInput _edges; // pressed this frame or earlier, kept until a tick takes them
    /// <summary>
    /// Frame time not yet spent on simulation ticks, carried into the next Update.
    /// </summary>
    private float _tickAccum;
    private KeyboardState _prevKeys;
    private MouseState _prevMouse;
    /// <summary>
    /// True once the cursor has been put back at the centre during focus, so the next offset read
    /// is real mouse motion.
    /// </summary>
    private bool _mouseCentered;

    public ClientGame()
    {
        _graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = 1280, PreferredBackBufferHeight = 720 };
        // The cursor is hidden because Update warps it back to the centre every focused frame.
        IsMouseVisible = false;
    }

    protected override void Initialize()
    {
        // Tests show Init writes tuning.json with every SimConfig value into the working folder.
        Tuning.Init();
        _world = new World();
        // Added first, with yaw 0, which faces +Z, toward the two players placed below.
        _player = _world.AddPlayer(new System.Numerics.Vector3(0f, 0f, -5f), 0f);
        // Stand-ins for the players a server would replicate: a few metres ahead, facing the local player.
        _world.AddPlayer(new System.Numerics.Vector3(-1.6f, 0f, -1f), MathF.PI);
        _world.AddPlayer(new System.Numerics.Vector3(1.6f, 0f, -1f), MathF.PI);
        base.Initialize();
    }

    protected override void LoadContent()
    {
        _effect = new BasicEffect(GraphicsDevice) { VertexColorEnabled = true };
        _sprites = new SpriteBatch(GraphicsDevice);
        _white = new Texture2D(GraphicsDevice, 1, 1);
        _white.SetData(new[] { Color.White });
    }

    protected override void Update(GameTime gameTime)
    {
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // Tests show Poll applies a newer tuning.json and leaves settings alone when the file does
        // not parse.
        Tuning.Poll(gameTime.TotalGameTime.TotalSeconds);
        var keys = Keyboard.GetState();
        var mouse = Mouse.GetState();
        if (keys.IsKeyDown(Keys.Escape)) Exit();

        if (IsActive)
        {
            // Centre of the viewport, the point the cursor is warped back to.
            int cx = GraphicsDevice.Viewport.Width / 2, cy = GraphicsDevice.Viewport.Height / 2;
            if (_mouseCentered)
            {
                _yaw -= (mouse.X - cx) * MouseSensitivity;
                // Pitch stays within ±1.2 rad, so cos(pitch) never reaches zero and the camera's
                // cross products in Draw keep a length.
                _pitch = Math.Clamp(_pitch - (mouse.Y - cy) * MouseSensitivity, -1.2f, 1.2f);
            }
            // The first focused frame only centres the cursor, so wherever it was left does not
            // count as motion.
            Mouse.SetPosition(cx, cy);
            _mouseCentered = true;
        }
        else _mouseCentered = false; // the cursor moves freely meanwhile: re-centre before reading it again

        // A rising edge: down this frame and up last frame, so holding a key fires once.
        bool Pressed(Keys k) => keys.IsKeyDown(k) && _prevKeys.IsKeyUp(k);
        _edges.Jump |= Pressed(Keys.Space);
        _edges.Dodge |= Pressed(Keys.LeftControl);
        // Mouse buttons use the same edge test on ButtonState.
        _edges.Attack |= mouse.LeftButton == ButtonState.Pressed && _prevMouse.LeftButton == ButtonState.Released;
        _edges.Strong |= mouse.RightButton == ButtonState.Pressed && _prevMouse.RightButton == ButtonState.Released;
        _edges.Reload |= Pressed(Keys.R);
        _edges.Skill |= Pressed(Keys.E);
        _edges.NextSkill |= Pressed(Keys.Q);
        // Keys 1 to 9 map to WeaponType 0 to 8; if several are pressed in one frame, the highest
        // digit wins.
        for (int i = 0; i < 9; i++)
            if (Pressed(Keys.D1 + i)) _edges.SelectWeapon = (WeaponType)i;
        // Stored only after every edge test above, which compares against the previous frame.
        _prevKeys = keys;
        _prevMouse = mouse;

        // PlayerInput is a value type here (_edges starts as default and is written field by
        // field), so this is a copy the tick loop can change without touching _edges.
        var input = _edges;
        // Each axis is -1, 0 or 1; W and S together cancel to 0.
        input.MoveForward = (keys.IsKeyDown(Keys.W) ? 1f : 0f) - (keys.IsKeyDown(Keys.S) ? 1f : 0f);
        input.MoveRight = (keys.IsKeyDown(Keys.D) ? 1f : 0f) - (keys.IsKeyDown(Keys.A) ? 1f : 0f);
        input.Yaw = _yaw;
        input.Pitch = _pitch;
        input.Sprint = keys.IsKeyDown(Keys.LeftShift);
        input.Guard = keys.IsKeyDown(Keys.F);
        // The held level, which the rail gun's charge reads, as opposed to the Attack edge.
        input.AttackHeld = mouse.LeftButton == ButtonState.Pressed;

        const float tick = 1f / SimConfig.TickRate;
        // A long stall is cut to 0.25 s of catch-up; at 60 ticks a second a 2 s hitch runs 15
        // ticks instead of 120.
        _tickAccum = MathF.Min(_tickAccum + dt, 0.25f);
        while (_tickAccum >= tick)
        {
            // Only the local player's input is supplied.
            _world.Step(new Dictionary<int, PlayerInput> { [_player.Id] = input });
            // Edges go to the first tick of a frame only, so catch-up ticks don't repeat a jump or
            // shot; movement, look, sprint, guard and AttackHeld carry on.
            input = input with { Jump = false, Dodge = false, Attack = false, Strong = false, Reload = false, Skill = false, NextSkill = false, SelectWeapon = null };
            // Cleared only when a tick has consumed it; in a frame with no tick the edges stay
            // latched for the next.
            _edges = default;
            _tickAccum -= tick;
        }

        // Walks backwards so RemoveAt doesn't skip the element that shifts into the freed slot.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];
            p.Life -= dt;
            // Particles fall under a gravity of 4 units per second squared.
            p.Vel.Y -= 4f * dt;
            p.Pos += p.Vel * dt;
            if (p.Life <= 0f) _particles.RemoveAt(i);
        }
        foreach (var t in _tracers) t.Life -= dt;
        _tracers.RemoveAll(t => t.Life <= 0f);
        // Damage numbers drift upward at 1.1 units a second while they fade.
        foreach (var n in _numbers) { n.Life -= dt; n.Pos.Y += 1.1f * dt; }
        _numbers.RemoveAll(n => n.Life <= 0f);
        _shake = Damp(_shake, 0f, 9f, dt);
        _hitMarker = MathF.Max(0f, _hitMarker - dt);
        base.Update(gameTime);
    }

    /// <summary>
    /// Copies component by component from the simulation's vector type to the graphics library's.
    /// </summary>
    private static Vector3 ToXna(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    protected override void Draw(GameTime gameTime)
    {
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        float time = (float)gameTime.TotalGameTime.TotalSeconds;
        GraphicsDevice.Clear(new Color(28, 30, 40));
        _dyn.Clear();
        _dynAlpha.Clear();

        // Third-person camera over the right shoulder, turned to meet the eye's line (where shots go) at AimDistance.
        var look = new Vector3(MathF.Sin(_yaw) * MathF.Cos(_pitch), MathF.Sin(_pitch), MathF.Cos(_yaw) * MathF.Cos(_pitch));
        // Same eye point and look formula as the World uses for shots, so the camera aims at a
        // point on the real shot line.
        var eye = ToXna(_player.Position) + new Vector3(0f, SimConfig.EyeHeight, 0f);
        var aim = eye + look * AimDistance;
        // At yaw 0 the look is +Z and Cross(look, Up) is -X, the side tests call right.
        var camPos = eye - look * CamDistance + Vector3.Normalize(Vector3.Cross(look, Vector3.Up)) * ShoulderOffset;
        float inside = SimConfig.ArenaHalfSize - 0.2f;
        // Kept 0.2 inside the walls and 0.2 above the floor so the arena's own geometry never sits
        // between the camera and the player.
        camPos = new Vector3(Math.Clamp(camPos.X, -inside, inside), MathF.Max(0.2f, camPos.Y), Math.Clamp(camPos.Z, -inside, inside));
        // Each axis jitters uniformly within ±_shake/2.
        camPos += new Vector3(_rng.NextSingle() - 0.5f, _rng.NextSingle() - 0.5f, _rng.NextSingle() - 0.5f) * _shake;
        // Re-aimed from the moved camera so the screen centre still falls on the aim point.
        look = Vector3.Normalize(aim - camPos);
        var camRight = Vector3.Normalize(Vector3.Cross(look, Vector3.Up));
        // camRight and camUp span the screen plane; they orient camera-facing geometry such as the
        // damage numbers.
        var camUp = Vector3.Cross(camRight, look);
        _effect.View = Matrix.CreateLookAt(camPos, aim, Vector3.Up);
        _effect.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(70f),
            GraphicsDevice.Viewport.AspectRatio, 0.05f, 300f);
        _effect.World = Matrix.Identity;

        AddArena(_dyn);
        foreach (var ps in _world.Players.Values)
        {
            // LastHp starts at the player's current Hp.
            if (!_vis.TryGetValue(ps.Id, out var vis)) _vis[ps.Id] = vis = new CharVis { LastHp = ps.Hp };
            var rp = ToXna(ps.Position);
            DrawCharacter(_dyn, ps, vis, rp, PlayerColors[ps.Id % PlayerColors.Length], time, dt, camRight, camUp);
            DrawSkillFx(_dyn, ps, rp, time);
        }
        foreach (var t in _tracers) AddTracer(_dynAlpha, t, camPos);
        foreach (var p in _particles)
            AddOrientedBox(_dyn, p.Pos, new Vector3(p.Size * MathF.Max(0.2f, p.Life / p.MaxLife)), 0f, p.Color);
        foreach (var n in _numbers)
            AddNumber(_dynAlpha, n.Pos, n.Value, camRight, camUp, new Color(255, 225, 90) * MathF.Min(1f, n.Life / NumberLife * 2f));

        // No culling, so triangles show from both sides whatever their winding.
        GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        // Opaque geometry first, writing depth, so the translucent pass is hidden behind it but
        // reads depth without writing.
        FlushBatch(_dyn, BlendState.Opaque, DepthStencilState.Default);
        FlushBatch(_dynAlpha, BlendState.AlphaBlend, DepthStencilState.DepthRead);
        DrawHud();
        base.Draw(gameTime);
    }

    private void FlushBatch(List<VertexPositionColor> verts, BlendState blend, DepthStencilState depth)
    {
        // Fewer than three vertices make no triangle to draw.
        if (verts.Count < 3) return;
        GraphicsDevice.BlendState = blend;
        GraphicsDevice.DepthStencilState = depth;
        var array = verts.ToArray();
        foreach (var pass in _effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Count / 3 triangles; any trailing vertices beyond a multiple of three are not drawn.
            GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, array, 0, array.Length / 3);
        }
    }

    // Checkered floor and four walls.
    private static void AddArena(List<VertexPositionColor> dyn)
    {
        float h = SimConfig.ArenaHalfSize, wallH = SimConfig.WallHeight;
        const float tile = 2f;
        for (float x = -h; x < h; x += tile)
            for (float z = -h; z < h; z += tile)
            {
                // Parity of the tile indices; C#'s % gives -1 for odd negatives, so only even sums
                // are dark: x -2, z 0 gives -1, a light tile.
                bool dark = ((int)MathF.Floor(x / tile) + (int)MathF.Floor(z / tile)) % 2 == 0;
                // Using UnitX and UnitZ as its axes lays the quad flat on the floor, centred on
                // the tile.
                AddBillboardQuad(dyn, new Vector3(x + tile / 2, 0f, z + tile / 2), Vector3.UnitX, Vector3.UnitZ, tile, tile,
                    dark ? new Color(58, 62, 78) : new Color(72, 76, 94));
            }
        var wall = new Color(92, 84, 130);
        // Each wall is 0.4 thick with its centre 0.2 outside the bound, so its inner face lies on
        // ArenaHalfSize; the Z walls reach 0.4 further in X to close the corners.
        AddOrientedBox(dyn, new Vector3(0f, wallH / 2, h + 0.2f), new Vector3(h + 0.4f, wallH / 2, 0.2f), 0f, wall);
        AddOrientedBox(dyn, new Vector3(0f, wallH / 2, -h - 0.2f), new Vector3(h + 0.4f, wallH / 2, 0.2f), 0f, wall);
        AddOrientedBox(dyn, new Vector3(h + 0.2f, wallH / 2, 0f), new Vector3(0.2f, wallH / 2, h), 0f, wall);
        AddOrientedBox(dyn, new Vector3(-h - 0.2f, wallH / 2, 0f), new Vector3(0.2f, wallH / 2, h), 0f, wall);
    }

    private void DrawHud()
    {
        var c = new Vector2(GraphicsDevice.Viewport.Width / 2f, GraphicsDevice.Viewport.Height / 2f);
        _sprites.Begin(blendState: BlendState.AlphaBlend);
        // Four 8×2 pixel arms at 0°, 90°, 180° and 270°, each starting 9 px from the centre,
        // leaving a gap in the middle of the crosshair.
        for (int i = 0; i < 4; i++)
        {
            var d = new Vector2(MathF.Cos(i * MathF.PI / 2), MathF.Sin(i * MathF.PI / 2));
            // The origin (0, 0.5) pivots each scaled pixel at its inner end, centred across its
            // width.
            _sprites.Draw(_white, c + d * 9f, null, Color.White * 0.9f, i * MathF.PI / 2, new Vector2(0f, 0.5f), new Vector2(8f, 2f), SpriteEffects.None, 0f);
        }
        // While the marker lasts, four red 10×3 arms on the diagonals start 7 px from the centre.
        if (_hitMarker > 0f)
            for (int i = 0; i < 4; i++)
            {
                float a = MathF.PI / 4 + i * MathF.PI / 2;
                _sprites.Draw(_white, c + new Vector2(MathF.Cos(a), MathF.Sin(a)) * 7f, null, new Color(255, 70, 60),
                    a, new Vector2(0f, 0.5f), new Vector2(10f, 3f), SpriteEffects.None, 0f);
            }
        _sprites.End();
    }
}
