/*
 * Runs a player's guns each World tick. UpdateRanged counts down cooldown and reload, blocks
 * shooting while a reload starts or the player IsHeld, and then either charges the rail gun while
 * attack is held and fires on release, or starts a single shot or a three-shot burst from the
 * Attack edge. Fire casts a ray from the eye along the input's yaw and pitch, cuts it at the gun's
 * range, the nearest floor or wall and the nearest other player's cylinder, spends a round,
 * records the muzzle and end points, and calls Damage on the player hit.
 */
using System.Numerics;

namespace GameSim;

// Guns: magazines and reloads, bursts, the charged rail gun, and shots as rays from the eye.
public sealed partial class World
{
    /// <summary>
    /// Unit direction: yaw 0 and pitch 0 give +Z, yaw π/2 gives +X.
    /// </summary>
    private static Vector3 Look(float yaw, float pitch) =>
        new(MathF.Sin(yaw) * MathF.Cos(pitch), MathF.Sin(pitch), MathF.Cos(yaw) * MathF.Cos(pitch));

    private void UpdateRanged(PlayerState p, in PlayerInput input)
    {
        var gun = Ranged.Spec(p.ActiveWeapon);
        // The cooldown runs down even during a reload.
        p.ShotCooldown = MathF.Max(0f, p.ShotCooldown - Dt);
        if (p.ReloadTimer > 0f)
        {
            p.ReloadTimer -= Dt;
            if (p.ReloadTimer > 0f) return;
            p.ReloadTimer = 0f;
            // On the tick the reload ends, the magazine refills and the method carries on, so a
            // shot can go out that same tick.
            p.Ammo = gun.Magazine;
        }
        bool reload = input.Reload && p.Ammo < gun.Magazine && !IsHeld(p);
        if (reload) p.ReloadTimer = gun.Reload;
        // Starting a reload or being held drops any rest of a burst and discards rail charge
        // without firing.
        if (reload || IsHeld(p))
        {
            p.BurstLeft = 0;
            p.RailCharging = false;
            p.RailCharge = 0f;
            return;
        }
        if (p.ActiveWeapon == WeaponType.RailGun)
        {
            if (input.AttackHeld)
            {
                p.RailCharging = true;
                // The charge climbs from 0 to 1 over RailChargeTime seconds and stays at 1.
                p.RailCharge = MathF.Min(1f, p.RailCharge + Dt / SimConfig.RailChargeTime);
            }
            else if (p.RailCharging)
            {
                // Damage scales with the charge: the 70 of a full rail shot becomes 35 at half
                // charge.
                Fire(p, input, gun, gun.Damage * p.RailCharge);
                p.RailCharging = false;
                p.RailCharge = 0f;
            }
        }
        else
        {
            // A new burst begins only from the Attack edge, with no burst running and the cooldown
            // over.
            if (input.Attack && p.BurstLeft == 0 && p.ShotCooldown <= 0f)
                p.BurstLeft = p.ActiveWeapon == WeaponType.RifleBurst ? 3 : 1;
            // At most one shot per tick, spaced by Interval: the burst rifle's 0.07 s puts its
            // three shots 5 ticks apart at 60 ticks a second.
            if (p.BurstLeft > 0 && p.ShotCooldown <= 0f)
            {
                p.BurstLeft--;
                p.ShotCooldown = gun.Interval;
                Fire(p, input, gun, gun.Damage);
            }
        }
        // An empty magazine starts the reload at once and drops any shots left in the burst.
        if (p.Ammo == 0)
        {
            p.ReloadTimer = gun.Reload;
            p.BurstLeft = 0;
        }
    }

    private void Fire(PlayerState p, in PlayerInput input, GunSpec gun, float damage)
    {
        var eye = p.Position + new Vector3(0f, SimConfig.EyeHeight, 0f);
        var dir = Look(input.Yaw, input.Pitch);
        // The gun's range keeps reach finite even when the ray meets no surface, so LastShotHit is
        // always a real point.
        float reach = MathF.Min(gun.Range, RayToSurface(eye, dir));
        PlayerState? hit = null;
        foreach (var other in Players.Values)
        {
            // The shooter can't hit itself; with strict <, a player at an exactly equal distance
            // doesn't replace an earlier one.
            float t = other == p ? float.PositiveInfinity : RayToPlayer(eye, dir, other);
            if (t < reach) (reach, hit) = (t, other);
        }
        // A round is spent whether or not the shot hits anything.
        p.Ammo--;
        p.ShotIndex++;
        p.LastShotTick = Tick;
        // From the muzzle of the firing hand: the revolvers alternate, odd shots from the left.
        var fwd = Forward(p.FacingYaw);
        float side = p.ActiveWeapon != WeaponType.Revolver ? 0.1f : p.ShotIndex % 2 == 1 ? -0.25f : 0.25f;
        // (-fwd.Z, 0, fwd.X) points to the player's right, so a positive side moves the muzzle
        // right and a negative one left.
        p.LastShotFrom = p.Position + new Vector3(0f, 0.75f, 0f) + fwd * 0.8f + new Vector3(-fwd.Z, 0f, fwd.X) * side;
        p.LastShotHit = eye + dir * reach;
        if (hit != null) Damage(p, hit, damage, ConditionType.None, 0f);
    }

    /// <summary>Distance along the ray to the floor or a wall, or infinity.</summary>
    private static float RayToSurface(Vector3 from, Vector3 dir)
    {
        // Only a downward ray meets the floor: from height 1.6 with dir.Y -0.5, t is 3.2.
        float best = dir.Y < -1e-6f ? -from.Y / dir.Y : float.PositiveInfinity;
        float h = SimConfig.ArenaHalfSize;
        foreach (var (o, d) in new[] { (from.X, dir.X), (from.Z, dir.Z) })
        {
            if (MathF.Abs(d) < 1e-6f) continue;
            // The sign of d picks the wall ahead; from o = 0 with d = 0.5, t = 2h.
            float t = (MathF.Sign(d) * h - o) / d;
            // A wall counts only if the ray is still below WallHeight there, so a shot passing
            // over a wall goes on.
            if (t >= 0f && t < best && from.Y + dir.Y * t < SimConfig.WallHeight) best = t;
        }
        return best;
    }

    /// <summary>Distance along the ray to where it enters the player's upright cylinder, or infinity.</summary>
    private static float RayToPlayer(Vector3 from, Vector3 dir, PlayerState target)
    {
        // Flattened to the XZ plane, the test becomes a ray against a circle of PlayerRadius round
        // the target.
        var o = Flat(from - target.Position);
        var d = Flat(dir);
        float a = d.LengthSquared(), b = 2f * Vector3.Dot(o, d), c = o.LengthSquared() - SimConfig.PlayerRadius * SimConfig.PlayerRadius;
        float disc = b * b - 4f * a * c;
        // A vertical ray has no side entry and is treated as a miss, as is one whose line passes
        // outside the circle.
        if (a < 1e-8f || disc < 0f) return float.PositiveInfinity;
        // tIn and tOut are where the flattened line enters and leaves the circle.
        float root = MathF.Sqrt(disc), tIn = (-b - root) / (2f * a), tOut = (-b + root) / (2f * a);
        // Height of the side entry above the target's feet.
        float y = from.Y + dir.Y * tIn - target.Position.Y;
        // Above or below the side entry, the ray can still come in through the top or bottom cap before it leaves.
        float t = y >= 0f && y <= SimConfig.PlayerHeight ? tIn : (Math.Clamp(y, 0f, SimConfig.PlayerHeight) - y) / dir.Y + tIn;
        // The entry must lie ahead of the ray's origin and inside the circle; above the cylinder
        // with y = H + 0.5 and dir.Y = -0.25, t = tIn + 2, and accepted only if that is no later
        // than tOut.
        return t >= 0f && t >= tIn && t <= tOut ? t : float.PositiveInfinity;
    }
}
