/*
 * Builds the client's procedural 3D art as colored triangle lists: weapon props, attack effects
 * and enemy health bars. Each method appends vertices to a shared `List<VertexPositionColor>`, one
 * quad being two triangles of three vertices. The weapon methods share one frame built from `dir`:
 * `right` is `dir` × `Up` and `up` is `right` × `dir`. Each part's position is passed through `T`
 * before being added as a box. `Main` creates a `ClientGame` and runs it. `AddHpBar` reads
 * `_player`, so that field must be assigned before any health bar is built.
 */
using LiteNetLib.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GameSim;
using Lidgren = LiteNetLib;


namespace Client;

public static class Program
{
    public static void Main()
    {
        // `using` disposes the game once `Run` returns.
        using var game = new ClientGame();
        game.Run();
    }
}

public sealed partial class ClientGame : Game
{
    /// <summary>
    /// Initialized with `null!` and dereferenced by `AddHpBar` without a check, so it must hold the
    /// local player before bars are drawn.
    /// </summary>
    private GameSim.PlayerState _player = null!;

    /// <summary>
    /// Builds the shotgun from boxes placed along `dir` from `grip`. `time` only drives the pulsing
    /// glow on the chamber and muzzle crystals.
    /// </summary>
    private static void DrawShotgun(List<VertexPositionColor> dyn, Vector3 grip, Vector3 dir, float yaw,
        Func<Vector3, Vector3> T, float time)
    {
        var right = Vector3.Cross(dir, Vector3.Up);
        // When `dir` is nearly vertical the cross product collapses; for a unit `dir` this test
        // means the angle to `Up` is under about 5.7°. The fallback is the same `right` vector
        // `dir` = (sin yaw, 0, cos yaw) would give: (-cos yaw, 0, sin yaw).
        if (right.LengthSquared() < 0.01f)
            right = new Vector3(-MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        right = Vector3.Normalize(right);
        // Perpendicular to both `right` and `dir`, so boxes can be offset above or below the
        // barrel line.
        var up = Vector3.Normalize(Vector3.Cross(right, dir));

        var hull = new Color(112, 78, 190);
        var dark = new Color(66, 44, 118);
        // Oscillates between 0 and 1 with a period of 2π/4.5 ≈ 1.4 s.
        float pulse = 0.5f + 0.5f * MathF.Sin(time * 4.5f);

        // `S` multiplies every box size and the barrel spacing. The fixed offsets already equal
        // base values times 1.7 (0.578 = 0.34 × 1.7), so changing `S` alone resizes boxes without
        // moving these parts.
        const float S = 1.7f;
        AddOrientedBox(dyn, T(grip - dir * 0.153f), new Vector3(0.026f, 0.036f, 0.040f) * S, yaw, dark); // grip/stock
        AddOrientedBox(dyn, T(grip + dir * 0.034f), new Vector3(0.040f, 0.044f, 0.060f) * S, yaw, hull);  // receiver block
        AddOrientedBox(dyn, T(grip + dir * 0.170f), new Vector3(0.034f, 0.038f, 0.030f) * S,
            yaw, Color.Lerp(new Color(72, 172, 235), Color.White, pulse * 0.45f)); // chamber crystal

        // three stacked barrels
        for (int b = 0; b < 3; b++)
        {
            // For b = 0, 1, 2 this gives 0.289, 0.391 and 0.493 along `dir`. Each step places a
            // pair of boxes 0.0408 to either side, colored dark, hull, dark.
            float bl = (0.17f + b * 0.06f) * S;
            AddOrientedBox(dyn, T(grip + dir * bl + right * 0.0408f), new Vector3(0.018f, 0.020f, 0.032f) * S, yaw, b % 2 == 0 ? dark : hull);
            AddOrientedBox(dyn, T(grip + dir * bl - right * 0.0408f), new Vector3(0.018f, 0.020f, 0.032f) * S, yaw, b % 2 == 0 ? dark : hull);
        }
        // bright muzzle crystal
        AddOrientedBox(dyn, T(grip + dir * 0.578f), new Vector3(0.036f, 0.024f, 0.016f) * S,
            yaw, Color.Lerp(new Color(118, 218, 255), Color.White, pulse));
        // energy-cell sight port underneath
        AddOrientedBox(dyn, T(grip + dir * 0.272f - up * 0.0935f), new Vector3(0.020f, 0.020f, 0.045f) * S, yaw, dark);
    }

    /// <summary>
    /// Same frame and scale as the shotgun, but the glow is driven by `charge`. Higher `charge`
    /// brightens the coil unit, the tip crystal and progressively more emitter coils.
    /// </summary>
    private static void DrawRailGun(List<VertexPositionColor> dyn, Vector3 grip, Vector3 dir, float yaw,
        Func<Vector3, Vector3> T, float time, float charge)
    {
        var right = Vector3.Cross(dir, Vector3.Up);
        if (right.LengthSquared() < 0.01f)
            right = new Vector3(-MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        right = Vector3.Normalize(right);
        var up = Vector3.Normalize(Vector3.Cross(right, dir));

        var hull = new Color(112, 78, 190);
        var dark = new Color(66, 44, 118);
        var cool = new Color(52, 110, 160);
        var glow = new Color(140, 225, 255);

        const float S = 1.7f;
        AddOrientedBox(dyn, T(grip - dir * 0.170f), new Vector3(0.024f, 0.034f, 0.038f) * S, yaw, dark); // stock
        AddOrientedBox(dyn, T(grip + dir * 0.017f), new Vector3(0.034f, 0.040f, 0.055f) * S, yaw, hull); // reciever

        AddOrientedBox(dyn, T(grip + dir * 0.170f), new Vector3(0.028f, 0.032f, 0.030f) * S,
            yaw, Color.Lerp(cool, Color.White, charge * 0.8f)); // glowing coil unit

        // Top charge indicator fin
        AddOrientedBox(dyn, T(grip + dir * 0.085f + up * 0.0935f), new Vector3(0.014f, 0.016f, 0.035f) * S, yaw, dark);

        // Emitter coils (6 ring elements down the drum)
        for (int i = 0; i < 6; i++)
        {
            // `f` runs 0, 0.2, … 1 over the six coils, giving each coil the charge level it lights
            // at.
            float f = i / 5f;
            // Coil positions run from 0.289 (i = 0) to 0.816 (i = 5), short of the tip crystal at
            // 0.952.
            float along = (0.17f + i * 0.062f) * S;
            // A coil glows only when `charge` exceeds 0.05 and has reached `f`. With charge 0.5,
            // coils 0–2 (f ≤ 0.4) glow and coil 3 (f = 0.6) does not. With charge 0.04 none glow,
            // not even coil 0.
            var coilColor = charge > 0.05f && f <= charge ? Color.Lerp(glow, Color.White, charge * 0.6f) : cool;
            // Upper ring element above the axis, alternating dark/hull; the element on the next
            // line sits below the axis and carries the charge color.
            AddOrientedBox(dyn, T(grip + dir * along + up * 0.034f), new Vector3(0.010f, 0.010f, 0.028f) * S, yaw, i % 2 == 0 ? dark : hull);
            AddOrientedBox(dyn, T(grip + dir * along - up * 0.0204f), new Vector3(0.012f, 0.012f, 0.028f) * S, yaw, coilColor);
        }
        // Emitting crystal at the tip
        AddOrientedBox(dyn, T(grip + dir * 0.952f), new Vector3(0.014f, 0.014f, 0.018f) * S,
            yaw, Color.Lerp(cool, Color.White, charge));
    }

    /// <summary>
    /// Here the forward offsets are multiplied by `S` inline, while the vertical offsets are fixed
    /// constants. Editing `S` therefore moves the barrel chain but not the stock, indent or ejector
    /// port.
    /// </summary>
    private static void DrawRevolver(List<VertexPositionColor> dyn, Vector3 grip, Vector3 dir, float yaw,
        Func<Vector3, Vector3> T, float time)
    {
        var right = Vector3.Cross(dir, Vector3.Up);
        if (right.LengthSquared() < 0.01f)
            right = new Vector3(-MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        right = Vector3.Normalize(right);
        var up = Vector3.Normalize(Vector3.Cross(right, dir));

        var hull = new Color(112, 78, 190);
        var dark = new Color(66, 44, 118);
        var glow = new Color(100, 200, 255);

        const float S = 1.75f;
        // Base blocky stock
        AddOrientedBox(dyn, T(grip - dir * 0.02625f - up * 0.1050f), new Vector3(0.020f, 0.034f, 0.020f) * S,
            yaw, dark);
        // Main housing block
        AddOrientedBox(dyn, T(grip + dir * 0.0175f), new Vector3(0.028f, 0.034f, 0.030f) * S,
            yaw, hull);
        // Grip/trigger block indent
        AddOrientedBox(dyn, T(grip - dir * 0.035f + up * 0.07875f), new Vector3(0.010f, 0.016f, 0.012f) * S, yaw, dark);

        // glowing cylinder block
        float pulse = 0.5f + 0.5f * MathF.Sin(time * 4.5f);
        // Sits at 0.065 × 1.75 ≈ 0.114 along `dir` and reaches at most half-white at the peak of
        // `pulse`.
        AddOrientedBox(dyn, T(grip + dir * (0.065f * S)), new Vector3(0.034f, 0.038f, 0.030f) * S, yaw,
            Color.Lerp(glow, Color.White, pulse * 0.5f));

        // three blocky barrels on this prop
        AddOrientedBox(dyn, T(grip + dir * (0.105f * S)), new Vector3(0.028f, 0.032f, 0.018f) * S, yaw, hull); // barrel 1 extension
        AddOrientedBox(dyn, T(grip + dir * (0.15f * S)), new Vector3(0.020f, 0.022f, 0.040f) * S, yaw, dark); // barrel 2 extension
        AddOrientedBox(dyn, T(grip + dir * (0.21f * S)), new Vector3(0.017f, 0.019f, 0.035f) * S, yaw, hull); // barrel 3 extension
        // The nozzle at 0.455 uses the full `pulse`, so it flashes fully white each cycle.
        AddOrientedBox(dyn, T(grip + dir * (0.26f * S)), new Vector3(0.013f, 0.013f, 0.014f) * S, yaw,
            Color.Lerp(glow, Color.White, pulse)); // muzzle nozzle
        // Ejector port indicator
        AddOrientedBox(dyn, T(grip + dir * (0.15f * S) + up * 0.07f), new Vector3(0.009f, 0.010f, 0.030f) * S, yaw, dark);
    }

    /// <summary>
    /// Box sizes here are not scaled. The blade is a ring of sockets around an emitter, then a
    /// 9-row by 5-column lens grid, then two pairs of tip blocks.
    /// </summary>
    private static void DrawBlade(List<VertexPositionColor> dyn, Vector3 hand, Vector3 dir,
        float yaw, Func<Vector3, Vector3> T, float time)
    {
        var right = Vector3.Cross(dir, Vector3.Up);
        if (right.LengthSquared() < 0.01f)
            right = new Vector3(-MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        right = Vector3.Normalize(right);
        var up = Vector3.Normalize(Vector3.Cross(right, dir));

        var hull = new Color(112, 78, 190);   // violet
        var dark = new Color(66, 44, 118);    // dark violet
        var cyan = new Color(118, 218, 255);  // bright cyan
        var lensB = new Color(72, 172, 235);  // deeper blue (lens gradient far end)
        var trough = new Color(38, 52, 84);   // machined channel floor

        // crossguard top + bottom (heavier military wings)
        AddOrientedBox(dyn, T(hand - dir * 0.10f),
            new Vector3(0.018f, 0.018f, 0.018f), yaw, dark);
        AddOrientedBox(dyn, T(hand - dir * 0.04f),
            new Vector3(0.026f, 0.026f, 0.026f), yaw, hull);
        // grip wrap behind hand (thicker)
        AddOrientedBox(dyn, T(hand + dir * 0.03f),
            new Vector3(0.030f, 0.030f, 0.030f), yaw, dark);
        // emitter (solid block)
        var emitter = hand + dir * 0.14f;

        // outer ring coil of blackstone sockets
        const int rings = 8;
        for (int i = 0; i < rings; i++)
        {
            // Eight evenly spaced angles, 45° apart, laid on a circle of radius 0.095 in the
            // `right`/`up` plane around the emitter.
            float a = i / (float)rings * MathF.PI * 2f;
            var off = right * (MathF.Cos(a) * 0.095f) + up * (MathF.Sin(a) * 0.095f);
            AddOrientedBox(dyn, T(emitter + off), new Vector3(0.028f, 0.028f, 0.028f), yaw, (i % 2 == 0 ? hull : dark));
        }
        // Ranges 0.2 to 1.0, so the emitter never drops fully to its base blue.
        float pulse = 0.6f + 0.4f * MathF.Sin(time * 6f);
        AddOrientedBox(dyn, T(emitter),
            new Vector3(0.04f, 0.04f, 0.04f), yaw, Color.Lerp(new Color(80, 190, 255), Color.White, pulse));

        // ---- The lens — a 5-wide cyan energy wing with a blackstone center spine.
        float shimmer = time * 0.7f % 1f;
        // Rows sit 0.093 apart, from 0.353 (s = 1) to 1.097 (s = 9) along `dir`. Each row has five
        // boxes 0.052 apart across, for 45 boxes in all.
        for (int s = 1; s <= 9; s++)
        {
            // `t` is the row's 0–1 position along the lens; it is compared with `shimmer`, which
            // sweeps 0 to 1 about every 1.43 s.
            float t = s / 9f;
            float offFwd = 0.26f + s * 0.093f;
            var center = hand + dir * offFwd;

            for (int w = -2; w <= 2; w++)
            {
                var pos = center + right * (w * 0.052f);
                // The outer columns and the last row form the frame. Of the rest, rows 2–3 in the
                // middle three columns (six boxes) are the dark spine, and the remainder is lens.
                bool edge = Math.Abs(w) == 2 || s == 9;
                Color c;
                if (edge)
                    c = ((s + w) % 2 == 0) ? hull : dark; // purple/violet wing frame border
                else if (s >= 2 && s <= 3 && Math.Abs(w) <= 1)
                    c = trough; // deep blackstone runes center spine
                else
                {
                    c = (s + w) % 2 == 0 ? cyan : lensB; // cool cosmic cyan/blue lens
                    float d = MathF.Abs(t - shimmer);
                    // Rows within 0.13 of the sweep fade toward white. With shimmer 0.5, row 4 (t
                    // ≈ 0.444, d ≈ 0.056) blends about 0.57 toward white.
                    if (d < 0.13f) c = Color.Lerp(c, Color.White, 1f - d / 0.13f); // shimmer
                }
                // Frame boxes are slightly smaller than lens boxes.
                float boxSize = edge ? 0.026f : 0.030f;
                AddOrientedBox(dyn, T(pos),
                    new Vector3(boxSize, boxSize, boxSize), yaw, c);
            }
        }

        // ---- Blunt coffin tip (heavy blackstone point) ----
        var tip = hand + dir * (0.26f + 9 * 0.093f);
        // The tip center equals the row-9 center. The first box of each pair lands on the same
        // spot as the row-9 edge box at w = ±2, drawn larger in hull color. The second box sits
        // 0.06 farther out and spread to ±0.125.
        foreach (float sgn in new float[] { -1f, 1f })
        {
            AddOrientedBox(dyn, T(tip + right * (sgn * 2 * 0.052f)),
                new Vector3(0.030f, 0.030f, 0.030f), yaw, hull);
            AddOrientedBox(dyn, T(tip + dir * 0.06f + right * (sgn * 2.4f * 0.052f)),
                new Vector3(0.022f, 0.022f, 0.022f), yaw, dark);
        }
    }

    /// <summary>
    /// Sweeps a 14-segment band from `headAngle - trailRad` up to `headAngle`. The inner edge is at
    /// 0.4 × `radius`, raised 0.08; the outer edge is at `radius`, lowered 0.12. Angle 0 points
    /// along +Z.
    /// </summary>
    private static void DrawSpinRibbon(List<VertexPositionColor> dyn, Vector3 bodyC,
            float headAngle, float trailRad, float radius)
    {
        var dark = new Color(24, 26, 32);
        var cyan = new Color(170, 230, 255);
        const int N = 14;
        float halfW = radius * 0.4f; // minimal width
        for (int j = 0; j < N; j++)
        {
            float u0 = j / (float)N;
            float u1 = (j + 1f) / N;
            float a0 = headAngle - trailRad * (1f - u0);
            float a1 = headAngle - trailRad * (1f - u1);
            var rDir0 = new Vector3(MathF.Sin(a0), 0f, MathF.Cos(a0));
            var rDir1 = new Vector3(MathF.Sin(a1), 0f, MathF.Cos(a1));
            var innerC = new Vector3(0f, 0.08f, 0f); // chest level
            var outerC = new Vector3(0f, -0.12f, 0f); // ground slashing level

            var inner0 = bodyC + rDir0 * halfW + innerC;
            var inner1 = bodyC + rDir1 * halfW + innerC;
            var ground0 = bodyC + rDir0 * radius + outerC;
            var ground1 = bodyC + rDir1 * radius + outerC;

            // Brightness follows each segment's leading end: the first segment gets about 0.21
            // toward cyan, the last full cyan, so the head is brightest.
            Color col = Color.Lerp(dark, cyan, 0.15f + 0.85f * u1);
            dyn.Add(new VertexPositionColor(inner0, col));
            dyn.Add(new VertexPositionColor(inner1, col));
            dyn.Add(new VertexPositionColor(ground1, col));
            dyn.Add(new VertexPositionColor(inner0, col));
            dyn.Add(new VertexPositionColor(ground1, col));
            dyn.Add(new VertexPositionColor(ground0, col));
        }
    }

    // Flat slash sweep arc around the body, turned by fyBase
    private static void DrawSlashSweep(List<VertexPositionColor> dyn, Vector3 bodyC, float fyBase,
            in AttackSpec spec, float prog, float dirSign,
            float innerY = 0.32f, float outerY = 0.02f)
    {
        var dark = new Color(24, 26, 32);
        var cyan = new Color(200, 240, 255);
        // The arc is capped at 150°, halved and converted to radians: ArcDeg 90 gives π/4 on each
        // side.
        float halfArc = MathF.Min(spec.ArcDeg, 150f) * 0.5f * MathF.PI / 180f;
        float outerR = spec.Range * 1.05f;
        float midR = spec.Range * 0.34f;
        // A `dirSign` of 0 spans the whole arc from -half to +half. A negative sign mirrors the
        // sweep so it runs from +half to -half.
        float startA = dirSign == 0 ? -halfArc : (-halfArc * dirSign);
        float endA = dirSign == 0 ? +halfArc : (+halfArc * dirSign);
        // With `dirSign` 0 the full arc is drawn whatever `prog` is. Otherwise the wedge grows
        // with `prog`: for dirSign 1 and prog 0.5, `swing` is 0, so only -half…0 is covered.
        float swing = MathHelper.Lerp(startA, endA, dirSign == 0 ? 1f : prog);

        const int N = 12;
        for (int i = 0; i < N; i++)
        {
            float u0 = i / (float)N, u1 = (i + 1f) / N;
            float a0 = fyBase + MathHelper.Lerp(startA, swing, u0);
            float a1 = fyBase + MathHelper.Lerp(startA, swing, u1);
            var d0 = new Vector3(MathF.Sin(a0), 0f, MathF.Cos(a0));
            var d1 = new Vector3(MathF.Sin(a1), 0f, MathF.Cos(a1));

            // With the default heights, the inner edge at 0.34 × range sits higher than the outer
            // edge at 1.05 × range, tilting the surface down and outward.
            var inB0 = bodyC + d0 * midR + new Vector3(0f, innerY, 0f);
            var inB1 = bodyC + d1 * midR + new Vector3(0f, innerY, 0f);
            var outE0 = bodyC + d0 * outerR + new Vector3(0f, outerY, 0f);
            var outE1 = bodyC + d1 * outerR + new Vector3(0f, outerY, 0f);

            // Segments brighten toward the leading edge of the swing.
            var col = Color.Lerp(dark, cyan, 0.35f + 0.65f * u1);
            dyn.Add(new VertexPositionColor(inB0, col)); dyn.Add(new VertexPositionColor(inB1, col)); dyn.Add(new VertexPositionColor(outE1, col));
            dyn.Add(new VertexPositionColor(inB0, col)); dyn.Add(new VertexPositionColor(outE1, col)); dyn.Add(new VertexPositionColor(outE0, col));
        }
        // Bright cutting-edge chord
        float leadA = fyBase + swing;
        // A white strip drawn at the current leading angle, reaching 0.22 past the outer edge.
        var ld = new Vector3(MathF.Sin(leadA), 0f, MathF.Cos(leadA));
        var lIn = bodyC + ld * midR + new Vector3(0f, innerY + 0.06f, 0f);
        var lOut = bodyC + ld * (outerR + 0.22f) + new Vector3(0f, outerY - 0.04f, 0f);
        // `lOut - lIn` always has a horizontal part of 0.71 × Range + 0.22, so for non-negative
        // `Range` the cross with `Up` is nonzero and `Normalize` is defined. The strip is 0.12
        // wide.
        var perp = Vector3.Normalize(Vector3.Cross(lOut - lIn, Vector3.Up)) * 0.06f;
        var white = Color.White;
        dyn.Add(new VertexPositionColor(lIn - perp, white)); dyn.Add(new VertexPositionColor(lIn + perp, white)); dyn.Add(new VertexPositionColor(lOut + perp, white));
        dyn.Add(new VertexPositionColor(lIn - perp, white)); dyn.Add(new VertexPositionColor(lOut + perp, white)); dyn.Add(new VertexPositionColor(lOut - perp, white));
    }

    /// <summary>
    /// Flat gold ring 5 cm above `feet`, from 0.72 × `radius` out to `radius`, in 18 segments of
    /// 20°, each emitted as two triangles.
    /// </summary>
    private static void DrawImpactDisc(List<VertexPositionColor> dyn, Vector3 feet, float radius)
    {
        var gold = new Color(255, 220, 120);
        var center = feet + new Vector3(0, 0.05f, 0);
        const int seg = 18;
        float inner = radius * 0.72f;
        for (int i = 0; i < seg; i++)
        {
            float a0 = i / (float)seg * MathF.PI * 2f, a1 = (i + 1) / (float)seg * MathF.PI * 2f;
            var d0 = new Vector3(MathF.Sin(a0), 0, MathF.Cos(a0));
            var d1 = new Vector3(MathF.Sin(a1), 0, MathF.Cos(a1));
            dyn.Add(new VertexPositionColor(center + d0 * inner, gold));
            dyn.Add(new VertexPositionColor(center + d0 * radius, gold));
            dyn.Add(new VertexPositionColor(center + d1 * radius, gold));
            dyn.Add(new VertexPositionColor(center + d0 * inner, gold));
            dyn.Add(new VertexPositionColor(center + d1 * radius, gold));
            dyn.Add(new VertexPositionColor(center + d1 * inner, gold));
        }
    }

    /// <summary>
    /// A strip of 6 quads from `feet` out to `reach` along the facing, 4 cm above the ground. The
    /// half-width tapers from 0.28 to 0.14. Color goes from full gold at the feet to halfway toward
    /// dark at the last segment.
    /// </summary>
    private static void DrawForwardCrack(List<VertexPositionColor> dyn, Vector3 feet, float fyBase, float reach)
    {
        var fwd = new Vector3(MathF.Sin(fyBase), 0f, MathF.Cos(fyBase));
        // Equal to `fwd` × `Up`, the same side vector the weapon methods derive.
        var side = new Vector3(-MathF.Cos(fyBase), 0f, MathF.Sin(fyBase));
        var dark = new Color(24, 26, 32);
        var gold = new Color(255, 215, 100);
        const int steps = 6;
        for (int i = 0; i < steps; i++)
        {
            float f0 = i / (float)steps, f1 = (i + 1f) / steps;
            float w0 = 0.28f * (1f - f0 * 0.5f), w1 = 0.28f * (1f - f1 * 0.5f);
            var col = Color.Lerp(dark, gold, 1f - f0 * 0.6f);

            var p0L = feet + fwd * (reach * f0) - side * w0 + new Vector3(0f, 0.04f, 0f);
            var p0R = feet + fwd * (reach * f0) + side * w0 + new Vector3(0f, 0.04f, 0f);
            var p1L = feet + fwd * (reach * f1) - side * w1 + new Vector3(0f, 0.04f, 0f);
            var p1R = feet + fwd * (reach * f1) + side * w1 + new Vector3(0f, 0.04f, 0f);

            dyn.Add(new VertexPositionColor(p0L, col)); dyn.Add(new VertexPositionColor(p0R, col)); dyn.Add(new VertexPositionColor(p1R, col));
            dyn.Add(new VertexPositionColor(p0L, col)); dyn.Add(new VertexPositionColor(p1R, col)); dyn.Add(new VertexPositionColor(p1L, col));
        }
    }

    /// <summary>
    /// Builds a dark background quad and a colored fill quad, facing the camera through
    /// `camRight`/`camUp`, 1.55 above the player's render position.
    /// </summary>
    private void AddHpBar(List<VertexPositionColor> dyn, GameSim.PlayerState ps, Vector3 renderPos, Vector3 camRight, Vector3 camUp)
    {
        if (ps.Id == _player.Id) return; // skip local

        var worldPos = renderPos + new Vector3(0, 1.55f, 0);
        float w = 0.90f;
        float h = 0.08f;
        // The fill is green above 0.5, yellow above 0.25 and red otherwise; a ratio of exactly 0.5
        // is yellow.
        float ratio = Math.Clamp(ps.Hp / SimConfig.MaxHp, 0f, 1f);
        var fillColor = ratio > 0.5f ? new Color(110, 230, 110)
                      : ratio > 0.25f ? new Color(240, 200, 70)
                      : new Color(240, 80, 70);

        // `camRight` × `camUp` points back toward the viewer, so the fill sits 1.5 cm in front of
        // the background instead of sharing its depth.
        var forward = Vector3.Cross(camRight, camUp) * 0.015f;

        // BG band
        AddBillboardQuad(dyn, worldPos, camRight, camUp, w + 0.04f, h + 0.04f, new Color(15, 15, 20));

        // Fill
        var fillOff = worldPos - camRight * (w * (1f - ratio) * 0.5f);
        // Shifting left by half the missing width keeps the fill left-aligned. At ratio 0.5 the
        // fill is 0.45 wide, centered 0.225 left, covering the left half.
        AddBillboardQuad(dyn, fillOff + forward, camRight, camUp, w * ratio, h, fillColor);
    }

    /// <summary>
    /// `w` and `h` are full sizes, halved into offsets. The quad is two triangles that share the
    /// bottom-left and top-right corners.
    /// </summary>
    private static void AddBillboardQuad(List<VertexPositionColor> dyn, Vector3 center, Vector3 right, Vector3 up, float w, float h, Color c)
    {
        var r = right * (w * 0.5f);
        var u = up * (h * 0.5f);
        dyn.Add(new VertexPositionColor(center - r - u, c));
        dyn.Add(new VertexPositionColor(center - r + u, c));
        dyn.Add(new VertexPositionColor(center + r + u, c));
        dyn.Add(new VertexPositionColor(center - r - u, c));
        dyn.Add(new VertexPositionColor(center + r + u, c));
        dyn.Add(new VertexPositionColor(center + r - u, c));
    }
}
