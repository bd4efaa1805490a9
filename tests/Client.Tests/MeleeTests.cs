/*
 * Tests melee through World ticks: the combo chain, how an attack's kind is chosen, phase lengths
 * and dash motion, the aerial slam, reach and arc, guarding, conditions, death and respawn. One
 * test runs the full client to see the damage number and hit marker. Duel sets up an attacker at
 * the origin facing +Z and a target straight ahead. Phase and condition timings are checked at 60
 * ticks a second, within a tick either way.
 */
using System.Numerics;
using GameSim;

namespace Client.Tests;

public class MeleeTests
{
    [Fact]
    public void AnAttackLandsOnAnotherPlayerWithANumberAndTheHitMarker()
    {
        using var game = Harness.Start();
        var target = game._world.Players[1];
        // Player 0 stands 1.5 m behind player 1 along Z and, with yaw 0, faces it.
        game._world.Players[0].Position = target.Position - new Vector3(0f, 0f, 1.5f);
        game._world.Step(new PlayerInput { Attack = true });
        // Up to 30 frames for the swing to reach its active phase and land.
        for (int i = 0; i < 30 && target.Hp == SimConfig.MaxHp; i++) game.Frames(1);
        Assert.Equal(SimConfig.MaxHp - Melee.Get(WeaponType.Sword, AttackKind.NormalCombo, 0).Damage, target.Hp);
        Assert.Equal(0, target.LastHitByPlayerId);
        Assert.Single(game._numbers);
        Assert.True(game._hitMarker > 0f);
    }

    // Player 0 at the origin facing +Z; player 1 `ahead` metres in front, facing back at it; player 2 far away.
    private static (World, PlayerState attacker, PlayerState target) Duel(float ahead = 1.5f, WeaponType weapon = WeaponType.Sword)
    {
        var world = Harness.NewWorld();
        var (a, t) = (world.Players[0], world.Players[1]);
        a.Position = Vector3.Zero;
        // SpawnPoint moves too, so a respawn puts the target back in place.
        t.Position = t.SpawnPoint = new Vector3(0f, 0f, ahead);
        world.Players[2].Position = new Vector3(10f, 0f, 10f);
        // The weapon switch uses up one tick before the test begins.
        world.Step(new PlayerInput { SelectWeapon = weapon });
        return (world, a, t);
    }

    private static void RunUntilIdle(World world, PlayerState p)
    {
        // Capped at 600 ticks so a phase that never ends fails the test instead of hanging it.
        for (int i = 0; i < 600 && p.AttackPhase != AttackPhase.Idle; i++) world.Step(new PlayerInput());
    }

    [Fact]
    public void TheComboChainsThroughFourHitsAndRestartsWhenNotChained()
    {
        // The target is 10 m away, out of reach, so hits don't affect the chain.
        var (world, a, _) = Duel(10f);
        var chain = new List<int>();
        world.Step(new PlayerInput { Attack = true });
        for (int hit = 0; hit < 5; hit++)
        {
            chain.Add(a.ComboIndex);
            while (a.AttackPhase != AttackPhase.Recovery) world.Step(new PlayerInput());
            world.Step(new PlayerInput { Attack = true });
        }
        // Four hits run 0 to 3, then the fifth wraps to 0 and leaves the next index at 1.
        Assert.Equal(new[] { 0, 1, 2, 3, 0 }, chain);
        Assert.Equal(1, a.ComboIndex);
        RunUntilIdle(world, a);
        world.Step(new PlayerInput { Attack = true });
        Assert.Equal(0, a.ComboIndex);
    }

    [Theory]
    [InlineData(AttackKind.NormalCombo, false, false, false)]
    [InlineData(AttackKind.Dash, true, true, false)]
    [InlineData(AttackKind.NormalCombo, true, false, false)] // sprinting on the spot
    [InlineData(AttackKind.Aerial, false, false, true)]
    public void AttackPicksItsKindFromTheMovement(AttackKind expected, bool sprint, bool moving, bool airborne)
    {
        var (world, a, _) = Duel(10f);
        // Five ticks after the jump the attacker is off the ground.
        if (airborne) world.Step(new PlayerInput { Jump = true }, 5);
        world.Step(new PlayerInput { Attack = true, Sprint = sprint, MoveForward = moving ? 1f : 0f });
        Assert.Equal(expected, a.CurrentAttack);
    }

    [Fact]
    public void PhasesLastTheSpecTimesAndADashMovesOnlyWhileActive()
    {
        var (world, a, _) = Duel(10f, WeaponType.Hammer);
        var spec = Melee.Get(WeaponType.Hammer, AttackKind.Dash, 0);
        var ticks = new Dictionary<AttackPhase, int>();
        var moved = new Dictionary<AttackPhase, float>();
        // A sprinting, moving attack gives the hammer's dash.
        world.Step(new PlayerInput { Attack = true, Sprint = true, MoveForward = 1f });
        while (a.AttackPhase != AttackPhase.Idle)
        {
            var phase = a.AttackPhase;
            float z = a.Position.Z;
            world.Step(new PlayerInput { Sprint = true, MoveForward = 1f });
            ticks[phase] = ticks.GetValueOrDefault(phase) + 1;
            moved[phase] = moved.GetValueOrDefault(phase) + a.Position.Z - z;
        }
        // Spec times are in seconds; ×60 gives ticks.
        Assert.InRange(ticks[AttackPhase.Startup], spec.Windup * 60 - 1, spec.Windup * 60 + 1);
        Assert.InRange(ticks[AttackPhase.Active], spec.Active * 60 - 1, spec.Active * 60 + 1);
        Assert.InRange(ticks[AttackPhase.Recovery], spec.Recovery * 60 - 1, spec.Recovery * 60 + 1);
        // Held forward input must not move the hammer in Startup or Recovery; the dash covers more
        // than 4 m while Active.
        Assert.Equal(0f, moved[AttackPhase.Startup] + moved[AttackPhase.Recovery], 3);
        Assert.True(moved[AttackPhase.Active] > 4f);
    }

    [Fact]
    public void AnAerialHangsThenSlamsToTheGround()
    {
        var (world, a, t) = Duel(2f);
        world.Step(new PlayerInput { Jump = true }, 10);
        world.Step(new PlayerInput { Attack = true });
        float y = a.Position.Y;
        world.Step(new PlayerInput(), 5);
        // Height unchanged for 5 ticks: the aerial hangs.
        Assert.Equal(y, a.Position.Y);
        RunUntilIdle(world, a);
        Assert.Equal(MovementState.Grounded, a.State);
        Assert.Equal(ConditionType.BlastStumbled, t.Condition);
    }

    [Fact]
    public void OnlyPlayersInReachAndArcAreHitAndEachOnlyOnce()
    {
        var (world, a, t) = Duel(1.5f, WeaponType.Hammer);
        var behind = world.Players[2];
        // One metre behind the attacker, outside the arc.
        behind.Position = new Vector3(0f, 0f, -1f);
        world.Step(new PlayerInput { Strong = true }); // the brace: half a second Active
        RunUntilIdle(world, a);
        Assert.Equal(SimConfig.MaxHp - Melee.Get(WeaponType.Hammer, AttackKind.StrongCombo, 0).Damage, t.Hp);
        Assert.Equal(SimConfig.MaxHp, behind.Hp);

        // Now 3 m away; Hp must still show only the first hit.
        t.Position = new Vector3(0f, 0f, 3f); // out of the brace's 2.2 m
        world.Step(new PlayerInput { Strong = true });
        RunUntilIdle(world, a);
        Assert.Equal(SimConfig.MaxHp - Melee.Get(WeaponType.Hammer, AttackKind.StrongCombo, 0).Damage, t.Hp);
    }

    [Theory]
    [InlineData(0f, 0.5f, ConditionType.None)] // facing the attacker
    [InlineData(MathF.PI, 1f, ConditionType.Slowed)] // back turned: the guard does not cover it
    public void AGuardHalvesOnlyAFrontalHitAndDropsItsCondition(float targetYaw, float factor, ConditionType condition)
    {
        var (world, a, t) = Duel();
        // targetYaw 0 gives FacingYaw π, toward the attacker at the origin; targetYaw π turns the
        // target's back.
        t.FacingYaw = MathF.PI - targetYaw;
        // The guard's look yaw matches the facing so guarding doesn't turn the target.
        var guard = new PlayerInput { Guard = true, Yaw = t.FacingYaw };
        world.Step(new Dictionary<int, PlayerInput> { [0] = new() { Attack = true }, [1] = guard });
        // Later ticks give only the target input; the attacker's swing plays out on its own.
        for (int i = 0; i < 30; i++) world.Step(new Dictionary<int, PlayerInput> { [1] = guard });
        Assert.True(t.GuardActive);
        Assert.Equal(SimConfig.MaxHp - Melee.Get(WeaponType.Sword, AttackKind.NormalCombo, 0).Damage * factor, t.Hp);
        Assert.Equal(condition, t.Condition);
    }

    [Fact]
    public void AConditionLastsItsDurationThenEnds()
    {
        var (world, a, t) = Duel();
        world.Step(new PlayerInput { Attack = true });
        while (t.Condition == ConditionType.None) world.Step(new PlayerInput());
        Assert.Equal(ConditionType.Slowed, t.Condition);
        int ticks = 0;
        while (t.Condition != ConditionType.None) { world.Step(new PlayerInput()); ticks++; }
        // Slowed lasts about 0.5 s, 30 ticks.
        Assert.InRange(ticks, 0.5f * 60 - 1, 0.5f * 60 + 1);
    }

    [Fact]
    public void DeathCountsAndRespawnsAtTheSpawnWithFullHp()
    {
        var (world, a, t) = Duel();
        // One Hp, so the first hit kills.
        t.Hp = 1f;
        t.SpawnPoint = new Vector3(5f, 0f, 5f);
        world.Step(new PlayerInput { Attack = true });
        RunUntilIdle(world, a);
        Assert.Equal(1, t.Deaths);
        Assert.Equal(SimConfig.MaxHp, t.Hp);
        Assert.Equal(t.SpawnPoint, t.Position);
        Assert.Equal(ConditionType.None, t.Condition);
    }
}
