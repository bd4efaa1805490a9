/*
 * Builds box-based geometry for weapon view-models and skill effects by appending colored vertices
 * to a shared dynamic vertex list. The static view-model helpers take an anchor point (grip or
 * hand), a forward direction, a yaw that orients every box, and a transform T that each box center
 * passes through. They lay boxes out at fixed offsets along that direction and animate colors and
 * glints from the time argument. DrawUppercutArc writes raw triangles into the list. DrawSkillFx
 * reads a player's skill, anchor and bind state against the world tick, places boxes at
 * untransformed positions, and may also emit particles through SpawnBurst. Nothing here clears the
 * list, so geometry accumulates in whatever list the caller passes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameSim;

namespace Client;

public sealed partial class ClientGame : Game
{
    /// <summary>Gun view-model: pivot grip, forward = dir.</summary>
    static void DrawGun(List<VertexPositionColor> dyn, Vector3 grip, Vector3 dir, float yaw,
        Func<Vector3, Vector3> T, float time)
    {
        // The side axis comes from forward crossed with world up; when forward is nearly vertical
        // that cross product shrinks toward zero.
        Vector3 right = Vector3.Cross(dir, Vector3.Up);
        // In that case the side axis falls back to one built from yaw, (-cos yaw, 0, sin yaw),
        // which matches the right vector used in DrawSkillFx, so normalizing never divides by a
        // near-zero length.
        if (right.LengthSquared() < 0.01f) right = new Vector3(-MathF.Cos(yaw), 0, MathF.Sin(yaw));
        right = Vector3.Normalize(right);
        // This up vector is perpendicular to both right and dir, so the "up" offsets below follow
        // the gun's own tilt rather than world Y.
        Vector3 up = Vector3.Normalize(Vector3.Cross(right, dir));

        // Uniform scale applied to every box size and to the barrel-ring and tip distances, but
        // not to the first seven body offsets.
        const float S = 1.75f;
        var DC = new Color(112, 78, 190);
        var DD = new Color(66, 44, 118);
        var CY = new Color(118, 218, 255);
        var CB = new Color(72, 172, 235);

        AddOrientedBox(dyn, T(grip - dir * 0.035f - up * 0.09625f), new Vector3(0.016f, 0.030f, 0.016f) * S, yaw, DD);
        AddOrientedBox(dyn, T(grip + dir * 0.0175f),                 new Vector3(0.026f, 0.034f, 0.030f) * S, yaw, DC);
        // Pulse swings between 0 and 1 about once per second (angular rate 6) and brightens the
        // cylinder box and the muzzle tip.
        float pulse = 0.5f + 0.5f * MathF.Sin(time * 6f);
        AddOrientedBox(dyn, T(grip + dir * 0.09625f),                new Vector3(0.022f, 0.028f, 0.026f) * S, yaw, Color.Lerp(CB, Color.White, pulse * 0.45f));
        AddOrientedBox(dyn, T(grip + dir * 0.175f),                  new Vector3(0.024f, 0.030f, 0.026f) * S, yaw, DC);
        AddOrientedBox(dyn, T(grip + dir * 0.02625f + up * 0.091f),  new Vector3(0.011f, 0.016f, 0.026f) * S, yaw, DD);
        AddOrientedBox(dyn, T(grip - dir * 0.0175f + up * 0.1225f),  new Vector3(0.008f, 0.010f, 0.014f) * S, yaw, DC);
        AddOrientedBox(dyn, T(grip + dir * 0.0875f - up * 0.1015f),  new Vector3(0.013f, 0.026f, 0.017f) * S, yaw, CB);

        for (int i = 0; i < 4; i++)
        {
            // Barrel rings sit at scaled distances 0.271, 0.367, 0.464 and 0.56 for i = 0..3,
            // while their radius narrows from 0.013 to 0.010 and colors alternate dark and cyan.
            float z = (0.155f + i * 0.055f) * S;
            float r = 0.013f - i * 0.001f;
            AddOrientedBox(dyn, T(grip + dir * z), new Vector3(r, r, 0.030f) * S, yaw, i % 2 == 0 ? DD : CY);
        }

        // Muzzle tip at 0.375 × 1.75 ≈ 0.656 along dir, blending fully to white at pulse peaks.
        AddOrientedBox(dyn, T(grip + dir * (0.375f * S)),        new Vector3(0.010f, 0.010f, 0.016f) * S, yaw, Color.Lerp(CY, Color.White, pulse));
        // fp repeats from 0 to 1 every 1/2.4 ≈ 0.42 time units, so the white bead slides along the
        // barrel from 0.21 to 0.665 and then jumps back.
        float fp = (time * 2.4f) % 1f;
        AddOrientedBox(dyn, T(grip + dir * ((0.12f + fp * 0.26f) * S)), new Vector3(0.0085f, 0.0085f, 0.012f) * S, yaw, Color.White);
    }

    /// <summary>Condensed katana silhouette for sword charge animations (forward = dir, fist at hand).</summary>
    static void DrawSmallBlade(List<VertexPositionColor> dyn, Vector3 hand, Vector3 dir, float yaw,
        Func<Vector3, Vector3> T, float time, float scale)
    {
        Vector3 right = Vector3.Cross(dir, Vector3.Up);
        // Same near-vertical fallback as the gun; only a right axis is needed here because the
        // blade widens sideways only.
        if (right.LengthSquared() < 0.01f) right = new Vector3(-MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        right = Vector3.Normalize(right);

        var DC = new Color(112, 78, 190);
        var DD = new Color(66, 44, 118);
        var CY = new Color(118, 218, 255);
        var CB = new Color(72, 172, 235);

        // Pommel behind the fist, then the guard just ahead of it, both scaled by the caller's
        // scale.
        AddOrientedBox(dyn, T(hand - dir * (0.05f * scale)), new Vector3(0.022f, 0.026f, 0.022f) * scale, yaw, DD);
        AddOrientedBox(dyn, T(hand + dir * (0.06f * scale)), new Vector3(0.04f, 0.03f, 0.03f) * scale, yaw, DC);

        // fp sweeps from 0 to 1 in about 1.1 time units and marks where the shimmer sits along the
        // seven blade rows.
        float fp = (time * 0.9f) % 1f;
        for (int i = 1; i <= 7; i++)
        {
            float f = i / 7f;
            // Row centers run from 0.185 × scale (i = 1) to 0.695 × scale (i = 7), with the white
            // tip placed beyond them at 0.78 × scale.
            Vector3 c = hand + dir * ((0.100f + i * 0.085f) * scale);
            for (int o = -1; o <= 1; o++)
            {
                // The two side columns and the whole last row form the dark outline, so the 7 × 3
                // grid has a cyan core of six center boxes.
                bool edge = Math.Abs(o) == 1 || i == 7;
                Color col = edge ? ((i + o) % 2 == 0 ? DC : DD) : ((i & 1) == 0 ? CY : CB);
                // Center boxes within 0.15 of fp are lerped toward white; for example fp = 0.5 and
                // i = 4 gives f ≈ 0.571, a distance of 0.071, and a weight of about 0.52.
                if (!edge && MathF.Abs(f - fp) < 0.15f)
                    col = Color.Lerp(col, Color.White, 1f - MathF.Abs(f - fp) / 0.15f);
                AddOrientedBox(dyn, T(c + right * (o * 0.036f * scale)), new Vector3(0.022f, 0.022f, 0.026f) * scale, yaw, col);
            }
        }
        AddOrientedBox(dyn, T(hand + dir * (0.78f * scale)), new Vector3(0.016f, 0.016f, 0.016f) * scale, yaw, Color.White);
    }

    /// <summary>Translucent sweeping arc under the uppercut (samurai sweep: dark, ending blue).</summary>
    static void DrawUppercutArc(List<VertexPositionColor> dyn, Vector3 bodyC, float fyBase, float prog, float radius)
    {
        var dark = new Color(24, 26, 32);
        var blue = new Color(110, 190, 255);
        // fwd and right are built from the base yaw alone, so the arc stays upright in the
        // vertical plane through the facing direction.
        Vector3 fwd = new(MathF.Sin(fyBase), 0f, MathF.Cos(fyBase));
        // Right is pre-scaled to 0.05, giving a small sideways skew: inner vertices shift one way
        // and outer vertices the other.
        Vector3 right = new Vector3(-MathF.Cos(fyBase), 0f, MathF.Sin(fyBase)) * 0.05f;
        // The sweep always starts at −0.35 rad and grows toward 1.55 rad at prog = 1. At prog = 0
        // both ends coincide and every segment collapses to zero width. prog is not clamped.
        float endAng = MathHelper.Lerp(-0.35f, 1.55f, prog);
        // The band spans from 42% of the radius out to the full radius.
        float inner = radius * 0.42f;
        const int segs = 10;
        for (int i = 0; i < segs; i++)
        {
            float a0 = MathHelper.Lerp(-0.35f, endAng, i / (float)segs);
            float a1 = MathHelper.Lerp(-0.35f, endAng, (i + 1) / (float)segs);
            Vector3 d0 = fwd * MathF.Cos(a0) + Vector3.Up * MathF.Sin(a0);
            Vector3 d1 = fwd * MathF.Cos(a1) + Vector3.Up * MathF.Sin(a1);
            // Color moves from dark toward blue as segments advance, from 37% at the first segment
            // to 100% at the last, so the leading edge is brightest.
            Color col = Color.Lerp(dark, blue, 0.30f + 0.70f * ((i + 1) / (float)segs));
            Vector3 o = bodyC + new Vector3(0f, 0.1f, 0f);
            // Each segment pushes six vertices: two triangles over the quad (inner a0, outer a0,
            // outer a1, inner a1), split along the inner-a0 to outer-a1 diagonal.
            dyn.Add(new(o + d0 * inner - right, col));
            dyn.Add(new(o + d0 * radius + right, col));
            dyn.Add(new(o + d1 * radius + right, col));
            dyn.Add(new(o + d0 * inner - right, col));
            dyn.Add(new(o + d1 * radius + right, col));
            dyn.Add(new(o + d1 * inner - right, col));
        }
    }

    /// <summary>Shield of blue plates in a grid, with a pulsing checker pattern.</summary>
    static void DrawEnergyShield(List<VertexPositionColor> dyn, Vector3 center, Vector3 fwd, Vector3 right,
        float yaw, Func<Vector3, Vector3> T, float time)
    {
        // The pulse has an angular rate of 7 and drives only the brighter half of the checker.
        float pulse = 0.5f + 0.5f * MathF.Sin(time * 7f);
        // Thin plates, with the smallest extent on the local z axis, so the shield reads as a flat
        // wall facing along yaw.
        var s = new Vector3(0.045f, 0.045f, 0.014f);
        for (int row = -2; row <= 2; row++)
            for (int col = -2; col <= 2; col++)
            {
                // Skipping the four corners of the 5 × 5 grid leaves 21 plates in a rounded
                // outline.
                if (Math.Abs(row) == 2 && Math.Abs(col) == 2) continue;
                // Columns spread along the supplied right vector, but rows stack on world Y, so
                // the shield never tilts with pitch.
                var pos = center + right * (col * 0.105f) + new Vector3(0, row * 0.105f, 0);
                // Bitwise parity works for negative indices too (−1 & 1 is 1), so the checker
                // stays regular across the center.
                var c = ((row + col) & 1) == 0
                    ? Color.Lerp(new Color(70, 160, 245), new Color(140, 220, 255), pulse)
                    : new Color(50, 120, 210);
                AddOrientedBox(dyn, T(pos), s, yaw, c);
            }
    }

    /// <summary>Skill visuals: guard ring, anchor rope, blade fans, chains and sparkles.</summary>
    void DrawSkillFx(List<VertexPositionColor> dyn, PlayerState ps, Vector3 rp, float time)
    {
        var dark  = new Color(24, 26, 32);
        Vector3 fwd = new(MathF.Sin(ps.FacingYaw), 0, MathF.Cos(ps.FacingYaw));
        // (-fwd.Z, 0, fwd.X) is fwd rotated a quarter turn about Y, matching the yaw-based
        // fallback right axis in the view-model helpers.
        Vector3 right = new(-fwd.Z, 0, fwd.X);
        // Around chest height; the effects below are offset from this point or from rp directly.
        Vector3 center = rp + new Vector3(0, 0.62f, 0);

        if (ps.SkillActive && ps.EquippedSkill == SkillType.LaserSword)
        {
            // The ring flashes white for 5 ticks after ShieldBlockTick. Otherwise it breathes
            // between 15% and 45% of the way from dark to cyan.
            var blue = _world.Tick - ps.ShieldBlockTick < 5
                ? Color.White
                : Color.Lerp(dark, new Color(118, 218, 255), 0.30f + 0.15f * MathF.Sin(time * 6f));
            var cc = center + fwd * 0.75f;
            // Eight chord boxes form an octagon of radius 0.85 in the right/up plane 0.75 ahead of
            // the chest. Each chord's z extent is half the chord length so it spans from p0 to p1.
            for (int i = 0; i < 8; i++)
            {
                float a0 = i / 8f * MathF.PI * 2, a1 = (i + 1) / 8f * MathF.PI * 2;
                var p0 = cc + right * (MathF.Cos(a0) * 0.85f) + Vector3.Up * (MathF.Sin(a0) * 0.85f);
                var p1 = cc + right * (MathF.Cos(a1) * 0.85f) + Vector3.Up * (MathF.Sin(a1) * 0.85f);
                var m = (p0 + p1) * 0.5f;
                var d = p1 - p0;
                AddOrientedBox(dyn, m, new Vector3(0.022f, 0.022f, d.Length() * 0.5f), MathF.Atan2(d.X, d.Z), blue);
                var mh = (cc + p0) * 0.5f;
                var dh = p0 - cc;
                // Spokes run from the ring center to each vertex. Multiplying the Color by 0.5
                // halves every channel, alpha included, so spokes draw dimmer than the rim.
                AddOrientedBox(dyn, mh, new Vector3(0.010f, 0.010f, dh.Length() * 0.5f), MathF.Atan2(dh.X, dh.Z), blue * 0.5f);
            }
        }
        // Any nonzero anchor phase draws the foot platform, which bobs by ±0.03, and emits one
        // downward particle every frame it is drawn.
        if (ps.AnchorPhase != 0)
        {
            float wob = MathF.Sin(time * 4f) * 0.03f;
            var rc = rp + new Vector3(0f, 0.03f + wob, 0f);
            AddOrientedBox(dyn, rc, new Vector3(0.34f, 0.03f, 0.15f), ps.FacingYaw, new Color(112, 78, 190));
            AddOrientedBox(dyn, rc + new Vector3(0f, 0.035f, 0f), new Vector3(0.26f, 0.012f, 0.11f), ps.FacingYaw,
                new Color(118, 218, 255));
            SpawnBurst(rc, -Vector3.Up, 1, new Color(118, 218, 255), 1.2f, 0.4f, 0.035f, 0.14f);
        }
        if (ps.AnchorPhase == 1)
        {
            // Charging rope toward the looked-at spot
            Vector3 look = ps.Id == _player.Id
                ? new(MathF.Sin(_yaw) * MathF.Cos(_pitch), MathF.Sin(_pitch), MathF.Cos(_yaw) * MathF.Cos(_pitch))
                : fwd;
            const int dots = 10;
            var sc = rp + new Vector3(0f, 0.62f, 0f);
            // Ten dots run from 0.9 to 5.4 units out, each scaled by 1 − 0.08i, so the last dot
            // keeps 20% of its color and alpha.
            for (int i = 1; i <= dots; i++)
                AddOrientedBox(dyn, sc + look * (0.4f + i * 0.5f), new Vector3(0.03f, 0.03f, 0.03f),
                    ps.FacingYaw, new Color(255, 200, 90) * (1f - i * 0.08f));
        }
        else if (ps.AnchorPhase == 2)
        {
            var target = new Vector3(ps.AnchorPoint.X, ps.AnchorPoint.Y, ps.AnchorPoint.Z);
            var from = rp + new Vector3(0f, 0.62f, 0f) + fwd * 0.35f;
            var d = target - from;
            float len = d.Length();
            // Below 0.1 units the rope is skipped, which also keeps the division by len away from
            // near zero.
            if (len > 0.1f)
            {
                var dir = d / len;
                // About one segment per 0.6 units with at least two; for example len = 3 gives 5
                // segments, each 0.6 long.
                int segs = Math.Max(2, (int)(len / 0.6f));
                // Segments take only a heading; the yaw from atan2 ignores the rope's vertical
                // slope.
                float ry = MathF.Atan2(dir.X, dir.Z);
                for (int i = 0; i < segs; i++)
                {
                    var m = from + dir * (((i + 0.5f) / segs) * len);
                    AddOrientedBox(dyn, m, new Vector3(0.025f, 0.025f, len / segs * 0.5f), ry, new Color(255, 200, 90));
                }
                // Particles spray from the body opposite the rope direction while the rope is
                // attached.
                SpawnBurst(rp + new Vector3(0f, 0.8f, 0f), -dir,
                    2, new Color(170, 220, 255), 2f, 0.7f, 0.045f, 0.18f);
            }
        }
        if (ps.SkillActive && ps.EquippedSkill == SkillType.Shield)
        {
            // Broadsword close-up: wide blade in the guard stance
            float blade = MathF.Sin(time * 10f) * 0.04f;
            var blue = new Color(150, 235, 255);
            // sgn −1 and +1 mirror the fan to each side of the body.
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                var grip = center - fwd * 0.28f + right * (0.18f * sgn) + new Vector3(0f, 0.15f, 0f);
                for (int i = 1; i <= 3; i++)
                {
                    // Plate i steps 0.17·i sideways, (blade + 0.25)·0.11·i upward and 0.03·i
                    // backward, so the three plates fan out and rise. The outermost plate (i = 3)
                    // is darkened to 80% blue.
                    var c = grip + right * (sgn * i * 0.17f) + Vector3.Up * ((blade + 0.25f) * i * 0.11f)
                        - fwd * (i * 0.03f);
                    AddOrientedBox(dyn, c, new Vector3(0.085f, 0.028f, 0.05f), ps.FacingYaw,
                        i == 3 ? Color.Lerp(dark, blue, 0.8f) : blue);
                }
            }
            SpawnBurst(rp + new Vector3(0f, 0.1f, 0f), -Vector3.Up,
                1, new Color(118, 218, 255), 1.6f, 0.5f, 0.04f, 0.16f);
        }
        // The burst lasts 20 ticks after a cast. p runs 0, 0.05 … 0.95 over that span, widening
        // the helix radius from 0.45 to about 0.93, lifting it, and fading it to 1 − 0.7p.
        if (ps.EquippedSkill == SkillType.Chains && (_world.Tick - ps.LastSkillCastTick) < 20)
        {
            // Living chains wrapped about the body, drawn in
            float p = (_world.Tick - ps.LastSkillCastTick) / 20f;
            var mag = new Color(200, 90, 220);
            for (int i = 0; i < 10; i++)
            {
                float ang = time * 6f + i / 10f * MathF.PI * 2;
                float rad = 0.45f + p * 0.5f;
                // Ten links spaced a tenth of a turn apart and 0.09 apart in height form one
                // spiraling turn that rotates with time.
                var c = rp + new Vector3(MathF.Cos(ang) * rad, 0.25f + i * 0.09f + p * 0.4f, MathF.Sin(ang) * rad);
                AddOrientedBox(dyn, c, new Vector3(0.05f, 0.032f, 0.05f), ang, mag * (1f - p * 0.7f));
            }
        }
        // Chain tether to the bound target
        if (ps.BindTargetId >= 0 && _world.Players.TryGetValue(ps.BindTargetId, out var tgt)
            && _world.Tick < tgt.BoundUntilTick)
        {
            // Tether from the bearer's lower arm
            var from = rp + new Vector3(0f, 0.62f, 0f) + fwd * 0.3f;
            var to = new Vector3(tgt.Position.X, tgt.Position.Y + 0.7f, tgt.Position.Z);
            var dv = to - from;
            float len = dv.Length();
            if (len > 0.3f)
            {
                var dir = dv / len;
                // One link per 0.45 units with at least two; the 0.3 minimum above keeps the
                // division by len meaningful.
                int segs = Math.Max(2, (int)(len / 0.45f));
                float ry = MathF.Atan2(dir.X, dir.Z);
                for (int i = 0; i < segs; i++)
                {
                    float t = (i + 0.5f) / segs;
                    // slight sag
                    float sag = MathF.Sin(t * MathF.PI) * MathF.Min(0.6f, len * 0.08f);
                    var c = from + dir * (t * len) - new Vector3(0f, sag, 0f);
                    // Alternate links are dimmed to 65% so the individual links stay visible.
                    AddOrientedBox(dyn, c, new Vector3(0.045f, 0.030f, 0.1f), ry,
                        new Color(200, 90, 220) * (i % 2 == 0 ? 1f : 0.65f));
                }
            }
        }
        // Drawn on the bound player itself, independent of who cast the bind.
        if (_world.Tick < ps.BoundUntilTick)
        {
            // Bound player: two counter-spinning rings of chain links
            var mag = new Color(200, 90, 220);
            for (int ring = 0; ring < 2; ring++)
            {
                float y = 0.35f + ring * 0.5f;
                // Equal and opposite spin rates make the lower ring at 0.35 and upper ring at 0.85
                // turn against each other.
                float spin = time * (ring == 0 ? 2.4f : -2.4f);
                const int links = 6;
                for (int i = 0; i < links; i++)
                {
                    float a = spin + i / (float)links * MathF.PI * 2;
                    var c = rp + new Vector3(MathF.Cos(a) * 0.5f, y, MathF.Sin(a) * 0.5f);
                    AddOrientedBox(dyn, c, new Vector3(0.045f, 0.030f, 0.045f), a, mag);
                }
            }
        }
        // Adding ps.Id to the phase desynchronizes players. sin > 0.93 holds for about 12% of each
        // cycle, and a single particle spawns on every frame inside that window.
        if (ps.SkillActive && ps.EquippedSkill == SkillType.Shuriken && MathF.Sin(time * 7f + ps.Id) > 0.93f)
            SpawnBurst(center + new Vector3(0, 0.4f, 0),
                Vector3.Up, 1, Color.White, 0.8f, 0.6f, 0.04f, 0.2f);
    }

    /// <summary>Katana view-model: stone tsuba pommel, wrapped grip, tsuba guard, tapered steel blade with hira and a kissaki tip.</summary>
    static void DrawDagger(List<VertexPositionColor> dyn, Vector3 hand, Vector3 dir, float yaw,
        Func<Vector3, Vector3> T, float time)
    {
        // Same near-vertical fallback as the gun; the derived up axis separates the bright hira
        // layer from the steel layer below it.
        Vector3 right = Vector3.Cross(dir, Vector3.Up);
        if (right.LengthSquared() < 0.01f) right = new Vector3(-MathF.Cos(yaw), 0, MathF.Sin(yaw));
        right = Vector3.Normalize(right);
        Vector3 up = Vector3.Normalize(Vector3.Cross(right, dir));

        var DC = new Color(112, 78, 190);
        var DD = new Color(66, 44, 118);
        var ST = new Color(150, 235, 255);
        var SH = new Color(190, 205, 225);

        // Pommel + wrapped grip + tsuba guard
        AddOrientedBox(dyn, T(hand - dir * 0.09f), new Vector3(0.020f, 0.020f, 0.020f), yaw, DD);
        AddOrientedBox(dyn, T(hand - dir * 0.030f), new Vector3(0.017f, 0.024f, 0.030f), yaw, DC);
        // The two guard cubes sit ±0.035 along right just ahead of the grip.
        AddOrientedBox(dyn, T(hand + dir * 0.035f + right * 0.035f), new Vector3(0.016f, 0.016f, 0.016f), yaw, DD);
        AddOrientedBox(dyn, T(hand + dir * 0.035f - right * 0.035f), new Vector3(0.016f, 0.016f, 0.016f), yaw, DD);

        // Tapered steel blade with a bright hira
        for (int i = 1; i <= 5; i++)
        {
            float t = i / 5f;
            // The radius tapers from 0.0205 at i = 1 to 0.0067 at i = 5, with centers stepping
            // from 0.135 to 0.435 along dir.
            float r = 0.024f * (1 - t * 0.72f);
            var c = hand + dir * (0.060f + i * 0.075f);
            AddOrientedBox(dyn, T(c + up * 0.006f), new Vector3(r, r * 0.9f, 0.040f), yaw, SH);
            AddOrientedBox(dyn, T(c - up * 0.008f), new Vector3(r * 0.8f, r * 0.7f, 0.038f), yaw, ST);
        }
        AddOrientedBox(dyn, T(hand + dir * 0.47f), new Vector3(0.007f, 0.007f, 0.020f), yaw, Color.White);

        // Quick scan glint along the edge
        float phase = (time * 2.8f) % 1f;
        AddOrientedBox(dyn, T(hand + dir * (0.08f + phase * 0.36f) - up * 0.010f),
            new Vector3(0.006f, 0.006f, 0.010f), yaw, Color.White);
    }

    /// <summary>Iron gauntlet: forearm tube, knuckle plates facing forward, soul ring.</summary>
    static void DrawGauntlet(List<VertexPositionColor> dyn, Vector3 hand, Vector3 fwd, float yaw,
        Func<Vector3, Vector3> T, float time)
    {
        var DC = new Color(112, 78, 190);
        var DD = new Color(66, 44, 118);
        // Three boxes widen toward the fist: the forearm back at −0.16, the wrist at −0.05, and
        // the hand at +0.07.
        AddOrientedBox(dyn, T(hand - fwd * 0.16f), new Vector3(0.060f, 0.065f, 0.055f), yaw, DD);
        AddOrientedBox(dyn, T(hand - fwd * 0.05f), new Vector3(0.075f, 0.080f, 0.060f), yaw, DC);
        AddOrientedBox(dyn, T(hand + fwd * 0.07f),  new Vector3(0.090f, 0.095f, 0.070f), yaw, DD);
        // The knuckle plates stack on world Y at −0.055, 0 and +0.055, 0.16 ahead of the hand, so
        // they do not tilt with a pitched fwd.
        for (int k = -1; k <= 1; k++)
            AddOrientedBox(dyn, T(hand + fwd * 0.16f + new Vector3(0, k * 0.055f, 0)),
                new Vector3(0.032f, 0.024f, 0.038f), yaw, DC);
        // The soul ring sits 0.10 above the hand on world Y and brightens up to 60% toward white
        // with this pulse.
        float pulse = 0.5f + 0.5f * MathF.Sin(time * 5f);
        AddOrientedBox(dyn, T(hand + new Vector3(0f, 0.10f, 0f)),
            new Vector3(0.026f, 0.020f, 0.026f), yaw,
            Color.Lerp(new Color(80, 190, 255), Color.White, pulse * 0.6f));
    }

    /// <summary>Torrent blade: dark segmented tassel at the hilt pouring forward into a hot blue forge core.</summary>
    static void DrawBat(List<VertexPositionColor> dyn, Vector3 hand, Vector3 dir, float yaw,
        Func<Vector3, Vector3> T, float time)
    {
        var dcCol = new Color(112, 78, 190);
        var ddCol = new Color(66, 44, 118);
        var coreCol = new Color(100, 200, 255);

        // A single dark cap 0.06 behind the hand.
        AddOrientedBox(dyn, T(hand - dir * 0.06f), new Vector3(0.020f, 0.020f, 0.020f), yaw, ddCol);

        // Segmented tassel growing toward the tip; the last segments burn hot
        float heat = 0.5f + 0.5f * MathF.Sin(time * 4f);
        // Segments sit at 0.15 to 0.85 along dir and swell in cube size from 0.0296 to 0.069. The
        // last two (i ≥ 7) form the hot core, the rest alternate two purples.
        for (int i = 1; i <= 8; i++)
        {
            float t = i / 8f;
            float r = 0.024f + t * 0.045f;
            var c = hand + dir * (0.05f + i * 0.100f);
            Color col = i >= 7 ? Color.Lerp(coreCol, Color.White, heat * 0.5f)
                                 : (i % 2 == 0 ? dcCol : ddCol);
            AddOrientedBox(dyn, T(c), new Vector3(r, r, r), yaw, col);
        }
    }

    /// <summary>Iron revolver view-model: pivot grip in the fist, dark steel body, cylinder, iron barrel.</summary>
    static void DrawHandGun(List<VertexPositionColor> dyn, Vector3 grip, Vector3 dir, float yaw,
        Func<Vector3, Vector3> T, float time)
    {
        // Same near-vertical fallback and orthogonal up axis as the other gun view-model.
        Vector3 right = Vector3.Cross(dir, Vector3.Up);
        if (right.LengthSquared() < 0.01f) right = new Vector3(-MathF.Cos(yaw), 0, MathF.Sin(yaw));
        right = Vector3.Normalize(right);
        Vector3 up = Vector3.Normalize(Vector3.Cross(right, dir));

        const float S = 1.6f;
        Color dc = new(112, 78, 190), dd = new(66, 44, 118);
        // The pulse only tints the cylinder, up to 40% toward white.
        float pulse = 0.5f + 0.5f * MathF.Sin(time * 6f);
        // Grip below and slightly behind the pivot, then body, cylinder, barrel and a cyan muzzle
        // tip at 0.104 spacing along dir. Sizes are scaled by S but offsets are not.
        AddOrientedBox(dyn, T(grip - dir * 0.024f - up * 0.080f), new Vector3(0.015f, 0.028f, 0.015f) * S, yaw, dd);
        AddOrientedBox(dyn, T(grip + dir * 0.032f),                  new Vector3(0.024f, 0.030f, 0.045f) * S, yaw, dc);
        AddOrientedBox(dyn, T(grip + dir * 0.136f),                  new Vector3(0.018f, 0.022f, 0.035f) * S, yaw, Color.Lerp(new Color(72, 172, 235), Color.White, pulse * 0.4f));
        AddOrientedBox(dyn, T(grip + dir * 0.240f),                  new Vector3(0.013f, 0.014f, 0.040f) * S, yaw, dd);
        AddOrientedBox(dyn, T(grip + dir * 0.344f),                  new Vector3(0.009f, 0.009f, 0.018f) * S, yaw, new Color(118, 218, 255));
    }
}
