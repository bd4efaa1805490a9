/*
 * Tests movement by stepping a World, and twice through the full client: the jump's flip animation
 * and how a lost window focus affects the camera. DistanceIn30Ticks runs half a second at 60 ticks
 * a second, so plain running covers RunSpeed × 0.5. WallRunning leaves player 0 in a wall run
 * against the +X wall for the wall-run tests.
 */
using System.Numerics;
using System.Reflection;
using GameSim;

namespace Client.Tests;

public class MovementTests
{
    /// <summary>
    /// The furthest a player's centre gets from the arena centre along X or Z: the wall's distance
    /// less the player's radius.
    /// </summary>
    private static readonly float Lim = SimConfig.ArenaHalfSize - SimConfig.PlayerRadius;

    [Fact]
    public void AJumpFlipsTheDrawnCharacterAndLands()
    {
        using var game = Harness.Start();
        game._world.Step(new PlayerInput { Jump = true });
        game.Frames(10);
        var player = game._world.Players[0];
        Assert.Equal(MovementState.Airborne, player.State);
        Assert.True(player.Position.Y > 0.5f);
        // acroPitch is above 1 rad partway through the flip; it is back to 0 once landed.
        Assert.True(game._vis[0].acroPitch > 1f); // the front flip is under way
        game.Frames(60);
        Assert.Equal(MovementState.Grounded, player.State);
        Assert.Equal(0f, game._vis[0].acroPitch);
    }

    [Fact]
    public void TheCursorMovedWhileTheWindowIsInactiveDoesNotTurnTheCamera()
    {
        using var game = Harness.Start();
        // Focus is the platform's to set: as when the window loses it and gets it back.
        var platform = typeof(Microsoft.Xna.Framework.Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(game)!;
        var isActive = platform.GetType().GetProperty("IsActive")!;
        isActive.SetValue(platform, false);
        game.Frames(1);
        // The cursor is moved away while unfocused; on refocus the first frame only re-centres it.
        Microsoft.Xna.Framework.Input.Mouse.SetPosition(100, 100);
        isActive.SetValue(platform, true);
        game.Frames(2);
        Assert.Equal(0f, game._world.Players[0].FacingYaw);
    }

    private static float DistanceIn30Ticks(PlayerInput input, Action<PlayerState, World>? before = null)
    {
        var world = Harness.NewWorld();
        var p = world.Players[0];
        before?.Invoke(p, world);
        var start = p.Position;
        // Whatever input is given, forward movement is forced on.
        world.Step(input with { MoveForward = 1f }, 30);
        return Vector3.Distance(start, p.Position);
    }

    [Fact]
    public void SprintIsFasterThanRun()
    {
        float run = DistanceIn30Ticks(new PlayerInput());
        Assert.Equal(SimConfig.RunSpeed * 0.5f, run, 2);
        Assert.Equal(SimConfig.SprintSpeed * 0.5f, DistanceIn30Ticks(new PlayerInput { Sprint = true }), 2);
    }

    [Theory]
    [InlineData(ConditionType.Slowed, 0.5f)]
    [InlineData(ConditionType.Stunned, 0f)]
    [InlineData(ConditionType.BlastRooted, 0f)]
    [InlineData(ConditionType.BlastStumbled, 0f)]
    public void ConditionsStopOrHalveMovement(ConditionType condition, float factor)
    {
        // A duration of 100 outlasts the 30 ticks measured.
        float moved = DistanceIn30Ticks(new PlayerInput(), (p, _) => { p.Condition = condition; p.ConditionDuration = 100f; });
        Assert.Equal(SimConfig.RunSpeed * 0.5f * factor, moved, 2);
    }

    [Fact]
    public void ABoundPlayerCannotMoveOrJump()
    {
        // Bound for 100 ticks: neither the forward input nor the jump may move the player.
        Assert.Equal(0f, DistanceIn30Ticks(new PlayerInput { Jump = true }, (p, w) => p.BoundUntilTick = w.Tick + 100), 3);
    }

    [Fact]
    public void AJumpGoesUpAndLandsGrounded()
    {
        var world = Harness.NewWorld();
        var p = world.Players[0];
        world.Step(new PlayerInput { Jump = true }, 10);
        Assert.Equal(MovementState.Airborne, p.State);
        Assert.True(p.AirborneFromJump);
        Assert.False(p.JumpStartedFromSprint);
        world.Step(new PlayerInput(), 60);
        Assert.Equal(MovementState.Grounded, p.State);
        // Landing snaps the height to exactly 0.
        Assert.Equal(0f, p.Position.Y);
        Assert.False(p.AirborneFromJump);
    }

    [Fact]
    public void WallsKeepPlayersInAndFaceTheirNormalInward()
    {
        var world = Harness.NewWorld();
        var p = world.Players[0];
        // 300 ticks of sprinting is long enough to reach the +X wall.
        world.Step(new PlayerInput { Yaw = MathF.PI / 2, MoveForward = 1f, Sprint = true }, 300); // toward +X
        Assert.Equal(Lim, p.Position.X, 3);
        Assert.True(p.TouchingWall);
        // The wall normal points back into the arena.
        Assert.Equal(-Vector3.UnitX, p.WallNormal);
        world.Step(new PlayerInput { Yaw = MathF.PI, MoveForward = 1f, Sprint = true }, 300); // into the -Z corner
        Assert.Equal(-Lim, p.Position.Z, 3);
        Assert.Equal(Lim, p.Position.X, 3);
    }

    // Against the +X wall, running along it (+Z) and pressing into it.
    private static (World, PlayerState, PlayerInput) WallRunning()
    {
        var world = Harness.NewWorld();
        var p = world.Players[0];
        p.Position = new Vector3(Lim, 0f, -10f);
        // Right of yaw 0 is -X, so MoveRight -1 presses into the +X wall while running along +Z.
        var run = new PlayerInput { MoveForward = 1f, MoveRight = -1f, Sprint = true };
        world.Step(run, 2);
        // Harness gives Jump only on the first of these 10 ticks.
        world.Step(run with { Jump = true }, 10);
        Assert.Equal(MovementState.WallRun, p.State);
        return (world, p, run);
    }

    [Fact]
    public void AWallRunHoldsItsHeightThenTimesOut()
    {
        var (world, p, run) = WallRunning();
        float y = p.Position.Y;
        // Three ticks short of WallRunTime the player is still running and its height hasn't
        // changed.
        world.Step(run, (int)(SimConfig.WallRunTime * SimConfig.TickRate) - 3);
        Assert.Equal(MovementState.WallRun, p.State);
        Assert.Equal(y, p.Position.Y);
        world.Step(run, 3);
        Assert.Equal(MovementState.Airborne, p.State);
        world.Step(run, 5);
        // The timed-out run doesn't restart while still in the air.
        Assert.Equal(MovementState.Airborne, p.State); // no second run before landing
    }

    [Fact]
    public void JumpKicksOffTheWall()
    {
        var (world, p, run) = WallRunning();
        world.Step(run with { Jump = true });
        Assert.Equal(MovementState.Airborne, p.State);
        // The kick sends the player away from the wall (-X) and upward.
        Assert.True(p.Velocity.X < -1f && p.Velocity.Y > 0f);
        world.Step(run, 2);
        Assert.False(p.TouchingWall);
    }

    [Fact]
    public void ADodgeLastsDodgeDurationAlongTheMoveDirection()
    {
        var world = Harness.NewWorld();
        var p = world.Players[0];
        world.Step(new PlayerInput { Dodge = true, MoveRight = 1f });
        Assert.Equal(MovementState.Dodge, p.State);
        Assert.Equal(-1f, p.DodgeDirX, 3); // right of yaw 0 is -X
        // Counts the tick on which the dodge began.
        int ticks = 1;
        while (p.State == MovementState.Dodge) { world.Step(new PlayerInput()); ticks++; }
        Assert.InRange(ticks, SimConfig.DodgeDuration * SimConfig.TickRate, SimConfig.DodgeDuration * SimConfig.TickRate + 2);
    }
}
