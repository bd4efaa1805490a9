/*
 * Turns simulation state into coloured triangles and short-lived effects for the client. The
 * nested classes hold per-player animation memory and the state of tracers, particles and floating
 * damage numbers. The static helpers append vertices to a caller's List<VertexPositionColor> as a
 * plain triangle list, six vertices per quad. AddBox is the base that the body, face, hand and
 * foot helpers call, AddNumber builds digits from billboard quads, and AddTracer builds
 * camera-facing strips. The instance helpers only add to _particles and _numbers or raise _shake,
 * while Damp and the ease curves shape values between frames.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameSim;

namespace Client;

public sealed partial class ClientGame : Game
{
    /// <summary>Per-player animation memory: smoothed limbs, edges seen, trail.</summary>
    internal sealed class CharVis
    {
        public float LastHp, HitFlash;
        public int LastDeaths;
        public Vector3 LastRenderPos;
        /// <summary>
        /// bodyC, fwd and right, with acroPitch and acroRoll, are what bd reads to tilt points
        /// about the body centre.
        /// </summary>
        public Vector3 fwd, right, bodyC;
        public MovementState PrevState;
        public AttackPhase PrevAttackPhase;
        public float WalkPhase, SwingAmp;
        public float acroPitch, acroRoll;
        public float SCrouch, SLunge, SLean;
        public float PrevReloadFrac;
        /// <summary>
        /// Starts at -1, the same value PlayerState.LastShotTick holds before any shot.
        /// </summary>
        public int LastSeenShotTick = -1;
        public bool TrailInit, PoseInit;
        /// <summary>
        /// The array reference is readonly but its eight entries are written in place.
        /// </summary>
        public readonly Vector3[] Trail = new Vector3[8];
        public int TrailIdx;
        public Vector3 SHandL, SHandR, SFootL, SFootR, SBladeDir;

        /// <summary>A point turned with the body's flip and roll about its centre.</summary>
        public Vector3 bd(Vector3 p) => bodyC + Vector3.Transform(p - bodyC, Tilt(fwd, right, acroPitch, acroRoll));
    }

    internal sealed class Tracer
    {
        public Vector3 From, To;
        /// <summary>
        /// AddTracer fades by Life / MaxLife, so MaxLife must be nonzero; Width is the half-width
        /// of the core strip, since each strip spans side * width on both sides.
        /// </summary>
        public float Life, MaxLife, Width;
        public Color Core;
        public bool Beam;
    }

    internal sealed class Particle
    {
        public Vector3 Pos, Vel;
        public Color Color;
        /// <summary>
        /// SpawnBurst sets Life and MaxLife to the same value, so Life / MaxLife starts at 1.
        /// </summary>
        public float Size, Life, MaxLife;
    }

    internal sealed class DamageNumber
    {
        public Vector3 Pos;
        public int Value;
        public float Life;
    }

    private const float ShoulderOffset = 0.45f;
    private const float CamDistance = 3.5f;
    /// <summary>
    /// Life given to every number SpawnDamageNumber creates.
    /// </summary>
    private const float NumberLife = 0.9f;

    // Positive pitch tips the head forward; positive roll tips it to the right.
    private static Matrix Tilt(Vector3 fwd, Vector3 right, float pitch, float roll) =>
        Matrix.CreateFromAxisAngle(right, -pitch) * Matrix.CreateFromAxisAngle(fwd, -roll);

    /// <summary>
    /// Corner indices refer to AddBox's corners, where bit 0 picks +X, bit 1 picks +Y and bit 2
    /// picks +Z; the top face (2, 3, 7, 6) uses only indices with bit 1 set. The shades give each
    /// side a fixed brightness without lighting, brightest on top and darkest underneath.
    /// </summary>
    private static readonly (int a, int b, int c, int d, float shade)[] BoxFaces =
    {
        (2, 3, 7, 6, 1.00f), (0, 1, 5, 4, 0.55f), // top, bottom
        (4, 5, 7, 6, 0.88f), (0, 1, 3, 2, 0.70f), // front, back
        (1, 3, 7, 5, 0.78f), (0, 2, 6, 4, 0.64f), // sides
    };

    /// <summary>
    /// Builds eight rotated corners, then emits two triangles for each of the six faces, 36
    /// vertices per box.
    /// </summary>
    private static void AddBox(List<VertexPositionColor> dyn, Vector3 center, Vector3 halfSize, Matrix rot, Color color)
    {
        // Corners live on the stack, so a call allocates nothing beyond what dyn.Add needs.
        Span<Vector3> c = stackalloc Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            // For example, i = 5 (binary 101) gives (+X, -Y, +Z) half-extents.
            var local = new Vector3((i & 1) == 0 ? -halfSize.X : halfSize.X,
                (i & 2) == 0 ? -halfSize.Y : halfSize.Y, (i & 4) == 0 ? -halfSize.Z : halfSize.Z);
            // The rotation turns the corner about the box centre before the centre offset is
            // added.
            c[i] = center + Vector3.Transform(local, rot);
        }
        foreach (var (a, b, cc, d, shade) in BoxFaces)
        {
            // Only RGB is shaded; for example R = 200 at shade 0.55 becomes 110, while alpha stays
            // as given.
            var col = new Color((int)(color.R * shade), (int)(color.G * shade), (int)(color.B * shade), (int)color.A);
            // The quad a-b-c-d is split along the a-c diagonal into triangles (a, b, c) and (a, c,
            // d).
            dyn.Add(new VertexPositionColor(c[a], col)); dyn.Add(new VertexPositionColor(c[b], col)); dyn.Add(new VertexPositionColor(c[cc], col));
            dyn.Add(new VertexPositionColor(c[a], col)); dyn.Add(new VertexPositionColor(c[cc], col)); dyn.Add(new VertexPositionColor(c[d], col));
        }
    }

    private static void AddOrientedBox(List<VertexPositionColor> dyn, Vector3 center, Vector3 halfSize, float yaw, Color color) =>
        AddBox(dyn, center, halfSize, Matrix.CreateRotationY(yaw), color);

    /// <summary>
    /// fwd and right are the yawed body's forward and right in world space; the yaw rotation
    /// applies first, then the tilt about those axes.
    /// </summary>
    private static Matrix BodyRot(float yaw, float pitch, float roll)
    {
        var fwd = new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw));
        var right = new Vector3(-MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        return Matrix.CreateRotationY(yaw) * Tilt(fwd, right, pitch, roll);
    }

    /// <summary>
    /// A box 0.56 wide, 0.72 tall and 0.44 deep before tilting.
    /// </summary>
    private static void DrawBody(List<VertexPositionColor> dyn, Vector3 center, float yaw, Color color, float pitch, float roll) =>
        AddBox(dyn, center, new Vector3(0.28f, 0.36f, 0.22f), BodyRot(yaw, pitch, roll), color);

    // Visor and two eyes on the body's front, turned with it.
    private static void DrawFace(List<VertexPositionColor> dyn, Vector3 bodyC, float yaw, float pitch, float roll)
    {
        var rot = BodyRot(yaw, pitch, roll);
        // The visor centre sits at z 0.22, the body's front half-depth, so with its 0.02
        // half-depth it spans 0.20 to 0.24.
        AddBox(dyn, bodyC + Vector3.Transform(new Vector3(0f, 0.14f, 0.22f), rot), new Vector3(0.20f, 0.08f, 0.02f), rot, new Color(30, 32, 44));
        // Eyes centred at z 0.245 with half-depth 0.01 reach 0.255, just past the visor's front at
        // 0.24.
        foreach (float x in new[] { -0.08f, 0.08f })
            AddBox(dyn, bodyC + Vector3.Transform(new Vector3(x, 0.15f, 0.245f), rot), new Vector3(0.035f, 0.035f, 0.01f), rot, new Color(150, 235, 255));
    }

    private static void DrawHand(List<VertexPositionColor> dyn, Vector3 pos, float yaw, Color color) =>
        AddOrientedBox(dyn, pos, new Vector3(0.075f, 0.075f, 0.075f), yaw, color);

    /// <summary>
    /// Longer along local Z, so after the yaw a foot points where the body faces.
    /// </summary>
    private static void DrawFoot(List<VertexPositionColor> dyn, Vector3 pos, float yaw, Color color) =>
        AddOrientedBox(dyn, pos, new Vector3(0.08f, 0.06f, 0.12f), yaw, color);

    /// <summary>
    /// Exponential approach that does not depend on frame rate: with k = 10 and dt = 0.1 the
    /// remaining gap is multiplied by e^-1, about 0.37, and two steps of 0.05 give the same result.
    /// </summary>
    private static float Damp(float current, float target, float k, float dt) => target + (current - target) * MathF.Exp(-k * dt);

    private static Vector3 Damp(Vector3 current, Vector3 target, float k, float dt) => target + (current - target) * MathF.Exp(-k * dt);

    /// <summary>
    /// Meant for t in 0..1; t = 0.5 gives 0.875.
    /// </summary>
    private static float EaseOutCubic(float t) => 1f - MathF.Pow(1f - t, 3f);

    /// <summary>
    /// Both branches give 0.5 at t = 0.5; t = 0.25 gives 0.0625 and t = 0.75 gives 0.9375.
    /// </summary>
    private static float EaseInOutCubic(float t) => t < 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;

    /// <summary>
    /// Every particle shares the base velocity dir * speed and gets its own random offset; a count
    /// of zero adds nothing.
    /// </summary>
    private void SpawnBurst(Vector3 pos, Vector3 dir, int count, Color color, float speed, float spread, float size, float life)
    {
        for (int i = 0; i < count; i++)
        {
            // NextSingle is in [0, 1), so each jitter component lies in [-1, 1) before being
            // scaled by spread.
            var jitter = new Vector3(_rng.NextSingle() - 0.5f, _rng.NextSingle() - 0.5f, _rng.NextSingle() - 0.5f) * 2f;
            _particles.Add(new Particle { Pos = pos, Vel = dir * speed + jitter * spread, Color = color, Size = size, Life = life, MaxLife = life });
        }
    }

    private void SpawnDeathDebris(Vector3 pos, Color color)
    {
        // The bursts start 0.8 above pos: 28 coloured pieces plus 10 smaller, shorter-lived white
        // ones.
        SpawnBurst(pos + new Vector3(0f, 0.8f, 0f), Vector3.Up, 28, color, 3f, 3.2f, 0.1f, 0.9f);
        SpawnBurst(pos + new Vector3(0f, 0.8f, 0f), Vector3.Up, 10, Color.White, 2f, 2.5f, 0.06f, 0.6f);
    }

    /// <summary>
    /// MathF.Round rounds halves to even, so 2.5 shows as 2 and 3.5 as 4.
    /// </summary>
    private void SpawnDamageNumber(Vector3 pos, float amount) =>
        _numbers.Add(new DamageNumber { Pos = pos, Value = (int)MathF.Round(amount), Life = NumberLife });

    /// <summary>
    /// Shake adds up but is capped: 0.3 plus 0.1 gives 0.35.
    /// </summary>
    private void AddShake(float amount) => _shake = MathF.Min(0.35f, _shake + amount);

    // Seven-segment digits: a b c d e f g as bits 0..6.
    private static readonly int[] Segments = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };

    /// <summary>
    /// Draws value as seven-segment digits centred on center in the plane spanned by right and up.
    /// </summary>
    private static void AddNumber(List<VertexPositionColor> dyn, Vector3 center, int value, Vector3 right, Vector3 up, Color color)
    {
        // A horizontal segment is 2W + T = 0.17 long and a vertical one H + T = 0.14 tall, both T
        // thick.
        const float W = 0.07f, H = 0.11f, T = 0.03f, Advance = 0.2f;
        // Negative values clamp to 0, so the text holds only digits and every character indexes
        // Segments.
        string text = Math.Max(0, value).ToString();
        for (int i = 0; i < text.Length; i++)
        {
            // Digits are centred: for "42" the offsets are -0.1 and +0.1 along right.
            var c = center + right * ((i - (text.Length - 1) * 0.5f) * Advance);
            int bits = Segments[text[i] - '0'];
            // Offsets follow the bit order a to g: top, upper right, lower right, bottom, lower
            // left, upper left, middle.
            var place = new (Vector3 off, bool horizontal)[]
            {
                (up * H, true), (right * W + up * (H / 2), false), (right * W - up * (H / 2), false), (-up * H, true),
                (-right * W - up * (H / 2), false), (-right * W + up * (H / 2), false), (Vector3.Zero, true),
            };
            for (int s = 0; s < 7; s++)
                if ((bits & (1 << s)) != 0)
                    AddBillboardQuad(dyn, c + place[s].off, right, up, place[s].horizontal ? 2 * W + T : T, place[s].horizontal ? T : H + T, color);
        }
    }

    /// <summary>
    /// side is perpendicular to both the tracer and the line to the camera, so the strip faces the
    /// camera.
    /// </summary>
    private static void AddTracer(List<VertexPositionColor> dyn, Tracer t, Vector3 camPos)
    {
        float a = t.Life / t.MaxLife;
        var side = Vector3.Cross(t.To - t.From, camPos - t.From);
        // A zero-length tracer, or one aimed straight along the view line, has no usable side and
        // is skipped.
        if (side.LengthSquared() < 1e-8f) return;
        side = Vector3.Normalize(side);
        void Strip(float width, Color c)
        {
            var s = side * width;
            dyn.Add(new VertexPositionColor(t.From - s, c)); dyn.Add(new VertexPositionColor(t.From + s, c)); dyn.Add(new VertexPositionColor(t.To + s, c));
            dyn.Add(new VertexPositionColor(t.From - s, c)); dyn.Add(new VertexPositionColor(t.To + s, c)); dyn.Add(new VertexPositionColor(t.To - s, c));
        }
        // The beam glow goes in first, 2.5 times wider at 35% strength; Color times a float scales
        // alpha too, so both strips fade together as a drops.
        if (t.Beam) Strip(t.Width * 2.5f, t.Core * (0.35f * a));
        Strip(t.Width, t.Core * a);
    }
}
