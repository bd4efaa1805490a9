/*
 * Steps all players through one fixed tick of the simulation. Step feeds each player its input, or
 * a standing-still input, and advances Tick only after every player has been updated, so all
 * updates in one call see the same Tick. Players are updated one after another, so a later
 * player's hit checks see earlier players' new positions. Within UpdatePlayer the order is
 * condition aging, facing, weapon selection, skills, movement, then melee or ranged attack. Move
 * sets velocity from the movement state, lets attacks and the anchor override it, integrates, then
 * clamps to the floor and the arena walls.
 */
using System.Numerics;

namespace GameSim;

/// <summary>The whole simulation: every player, stepped one tick at a time.</summary>
public sealed partial class World
{
    public int Tick;
    /// <summary>
    /// Keyed by PlayerState.Id.
    /// </summary>
    public readonly Dictionary<int, PlayerState> Players = new();

    /// <summary>
    /// One tick of simulated time, 1/60 s at TickRate 60.
    /// </summary>
    private static float Dt => 1f / SimConfig.TickRate;

    /// <summary>
    /// Other fields keep their defaults, so a new player holds a Sword with zero ammo and starts
    /// Grounded.
    /// </summary>
    public PlayerState AddPlayer(Vector3 spawnPoint, float yaw)
    {
        var p = new PlayerState
        {
            Id = Players.Count, SpawnPoint = spawnPoint, Position = spawnPoint, FacingYaw = yaw, Hp = SimConfig.MaxHp,
        };
        Players[p.Id] = p;
        return p;
    }

    public void Step(IReadOnlyDictionary<int, PlayerInput> inputs)
    {
        foreach (var p in Players.Values)
        {
            // A player without input this tick stands still and keeps its facing.
            var input = inputs.TryGetValue(p.Id, out var given) ? given : new PlayerInput { Yaw = p.FacingYaw };
            UpdatePlayer(p, input);
        }
        // Incremented after the loop, so every player's cooldowns and binds in one step compare
        // against the same tick.
        Tick++;
    }

    /// <summary>
    /// Yaw 0 faces +Z and yaw π/2 faces +X.
    /// </summary>
    private static Vector3 Forward(float yaw) => new(MathF.Sin(yaw), 0f, MathF.Cos(yaw));

    private static Vector3 Flat(Vector3 v) => new(v.X, 0f, v.Z);

    /// <summary>Stunned, rooted, stumbling or bound: no movement and no attacks.</summary>
    private bool IsHeld(PlayerState p) =>
        p.Condition is ConditionType.Stunned or ConditionType.BlastRooted or ConditionType.BlastStumbled || Tick < p.BoundUntilTick;

    /// <summary>
    /// Setting the current state again keeps StateTime, so timers such as the wall-run limit do not
    /// restart.
    /// </summary>
    private static void SetState(PlayerState p, MovementState state)
    {
        if (p.State == state) return;
        p.State = state;
        p.StateTime = 0f;
    }

    private void UpdatePlayer(PlayerState p, in PlayerInput input)
    {
        // Counted before Move, so in the first Move after a state change StateTime is already one
        // Dt.
        p.StateTime += Dt;
        AgeCondition(p);
        p.FacingYaw = input.Yaw;
        // Applied before skills and attacks, so a switch cancels any attack in the same tick.
        if (input.SelectWeapon is { } weapon) SelectWeapon(p, weapon);
        UpdateSkills(p, input);
        Move(p, input);
        if (Melee.IsMelee(p.ActiveWeapon)) UpdateMelee(p, input);
        else UpdateRanged(p, input);
    }

    private void Move(PlayerState p, in PlayerInput input)
    {
        bool held = IsHeld(p);
        var fwd = Forward(p.FacingYaw);
        // The right vector (-fwd.Z, 0, fwd.X) is (-1, 0, 0) at yaw 0; diagonal input (1, 1) has
        // length √2 and is normalised to 1.
        var wish = fwd * input.MoveForward + new Vector3(-fwd.Z, 0f, fwd.X) * input.MoveRight;
        if (wish.LengthSquared() > 1f) wish = Vector3.Normalize(wish);
        if (held) wish = Vector3.Zero;
        // Sprinting while Slowed gives 9.5 × 0.5 = 4.75.
        float speed = (input.Sprint ? SimConfig.SprintSpeed : SimConfig.RunSpeed)
            * (p.Condition == ConditionType.Slowed ? 0.5f : 1f);
        // Velocity with its part along the last wall normal removed: velocity (3, 0, 4) against
        // normal (-1, 0, 0) gives (0, 0, 4).
        var along = Flat(p.Velocity) - p.WallNormal * Vector3.Dot(Flat(p.Velocity), p.WallNormal);

        switch (p.State)
        {
            case MovementState.Grounded:
                // Ground speed snaps straight to the wish with no acceleration, and Y is cleared.
                p.Velocity = wish * speed;
                if (held) break;
                if (input.Jump)
                {
                    p.Velocity.Y = SimConfig.JumpSpeed;
                    SetState(p, MovementState.Airborne);
                    p.AirborneFromJump = true;
                    // Only a sprinting jump with real movement input sets this.
                    p.JumpStartedFromSprint = input.Sprint && wish.LengthSquared() > 0.01f;
                }
                else if (input.Dodge)
                {
                    // A dodge with no direction input goes straight ahead.
                    var dir = wish.LengthSquared() > 0.01f ? Vector3.Normalize(wish) : fwd;
                    p.DodgeDirX = dir.X;
                    p.DodgeDirZ = dir.Z;
                    SetState(p, MovementState.Dodge);
                }
                break;
            case MovementState.Airborne:
                var flat = Flat(p.Velocity);
                // Each tick closes 4/60, about 6.7%, of the gap to the wished velocity, so a held
                // player drifts to a horizontal stop.
                flat += (wish * speed - flat) * MathF.Min(1f, SimConfig.AirControl * Dt);
                p.Velocity = new Vector3(flat.X, p.Velocity.Y - SimConfig.Gravity * Dt, flat.Z);
                // WallRunSpent allows one wall run per airborne spell; it is cleared only on
                // landing.
                if (p.TouchingWall && !p.WallRunSpent && !held && along.Length() >= SimConfig.WallRunMinSpeed
                    && p.Position.Y >= SimConfig.WallRunMinHeight)
                {
                    SetState(p, MovementState.WallRun);
                    p.WallRunSpent = true;
                    // The wall run keeps no vertical speed, so there is no gravity while on the
                    // wall.
                    p.Velocity = along;
                }
                break;
            case MovementState.WallRun:
                p.Velocity = along;
                if (input.Jump)
                {
                    // Kick off the wall
                    p.Velocity = along + p.WallNormal * SimConfig.WallKickSpeed + Vector3.UnitY * SimConfig.JumpSpeed;
                    SetState(p, MovementState.Airborne);
                    p.AirborneFromJump = true;
                    p.JumpStartedFromSprint = false;
                }
                else if (p.StateTime >= SimConfig.WallRunTime || !p.TouchingWall)
                {
                    // Running out of time or losing the wall drops to airborne.
                    SetState(p, MovementState.Airborne);
                    p.AirborneFromJump = false;
                }
                break;
        }
        // Runs after the switch so a dodge started this tick already moves; 0.35 s at 13 units per
        // second covers about 4.5 units.
        if (p.State == MovementState.Dodge)
        {
            p.Velocity = new Vector3(p.DodgeDirX, 0f, p.DodgeDirZ) * SimConfig.DodgeSpeed;
            if (p.StateTime >= SimConfig.DodgeDuration) SetState(p, MovementState.Grounded);
        }

        // AttackMotion and then AnchorMotion may replace the velocity computed above before it
        // moves the player.
        AttackMotion(p);
        AnchorMotion(p);
        p.Position += p.Velocity * Dt;
        // Landing clears the jump flags and WallRunSpent.
        if (p.Position.Y <= 0f && p.State is MovementState.Airborne or MovementState.WallRun)
        {
            SetState(p, MovementState.Grounded);
            p.AirborneFromJump = p.JumpStartedFromSprint = p.WallRunSpent = false;
        }
        // The floor is y = 0; anything below is lifted and vertical speed cleared.
        if (p.Position.Y <= 0f) p.Position.Y = p.Velocity.Y = 0f;
        KeepInArena(p);
    }

    private static void KeepInArena(PlayerState p)
    {
        // With half-size 16 and radius 0.4, the centre stays within ±15.6.
        float lim = SimConfig.ArenaHalfSize - SimConfig.PlayerRadius;
        // Cleared each tick, so TouchingWall reflects only this tick's clamp; WallNormal keeps its
        // last value.
        p.TouchingWall = false;
        ClampAxis(p, ref p.Position.X, lim, Vector3.UnitX);
        ClampAxis(p, ref p.Position.Z, lim, Vector3.UnitZ);
    }

    private static void ClampAxis(PlayerState p, ref float coord, float lim, Vector3 axis)
    {
        // Only a coordinate at or past the limit is clamped.
        if (MathF.Abs(coord) < lim) return;
        var normal = -axis * MathF.Sign(coord); // into the arena
        // X at 16.2 is set to 15.6 with wall normal (-1, 0, 0).
        coord = lim * MathF.Sign(coord);
        p.TouchingWall = true;
        p.WallNormal = normal;
        float into = Vector3.Dot(p.Velocity, normal);
        // Only velocity into the wall is removed: X speed 5 against normal (-1, 0, 0) gives into =
        // -5 and leaves X speed 0, while motion along the wall remains.
        if (into < 0f) p.Velocity -= normal * into;
    }
}
