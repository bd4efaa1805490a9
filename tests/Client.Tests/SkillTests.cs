/*
 * Checks the skill system of the simulation. One fact runs the client harness to see how Cloak
 * changes what is drawn. The others build a world through With, equip a skill on player 0, idle
 * one full cooldown so the next cast is allowed, then step scripted inputs and read timers, ticks,
 * conditions and HP to confirm each skill's effect and duration.
 */
using System.Numerics;
using GameSim;

namespace Client.Tests;

public class SkillTests
{
    /// <summary>
    /// Skill cooldown in whole ticks; the cast to int truncates any fraction.
    /// </summary>
    private static readonly int Cooldown = (int)(SimConfig.SkillCooldown * SimConfig.TickRate);

    [Fact]
    public void CloakCastMovesTheLocalCharacterIntoTheTranslucentBatch()
    {
        using var game = Harness.Start();
        Assert.Empty(game._dynAlpha);
        // Presses NextSkill once per enum step up to Cloak; the assert below confirms Cloak ended
        // up equipped.
        for (int i = 0; i < (int)SkillType.Cloak; i++) game._world.Step(new PlayerInput { NextSkill = true });
        game._world.Step(new PlayerInput { Skill = true });
        game.Frames(1);
        Assert.Equal(SkillType.Cloak, game._world.Players[0].EquippedSkill);
        // More than 100 entries in _dynAlpha after the cast show the local character moved into
        // the translucent batch.
        Assert.True(game._dynAlpha.Count > 100);

        // A stunned player under Cloak is see-through too, without its HP bar: only player 2's bar is left.
        var other = game._world.Players[1];
        (other.EquippedSkill, other.SkillActive, other.SkillTimer) = (SkillType.Cloak, true, 100f);
        (other.Condition, other.ConditionDuration) = (ConditionType.Stunned, 100f);
        game.Frames(1);
        // Counts _dyn entries in the HP-bar green; six is what a single remaining bar leaves.
        Assert.Equal(6, game._dyn.Count(v => v.Color == new Microsoft.Xna.Framework.Color(110, 230, 110)));
    }

    // Player 0 at the origin facing +Z with `skill` equipped; the others far away.
    private static (World, PlayerState) With(SkillType skill)
    {
        var world = Harness.NewWorld();
        var p = world.Players[0];
        p.Position = Vector3.Zero;
        p.EquippedSkill = skill;
        world.Players[1].Position = new Vector3(-14f, 0f, -14f);
        world.Players[2].Position = new Vector3(14f, 0f, -14f);
        // Idling one full cooldown first keeps the first Skill press in each test from being
        // refused.
        world.Step(new PlayerInput(), Cooldown);
        return (world, p);
    }

    [Fact]
    public void ACastLastsTheSkillTimeAndTheCooldownRefusesAnEarlyCast()
    {
        var (world, p) = With(SkillType.Shield);
        world.Step(new PlayerInput { Skill = true });
        int cast = p.LastSkillCastTick;
        // One tick short of SkillTime keeps the skill active; two more steps carry it past its
        // end.
        world.Step(new PlayerInput(), (int)(SimConfig.SkillTime * SimConfig.TickRate) - 1);
        Assert.True(p.SkillActive);
        world.Step(new PlayerInput(), 2);
        Assert.False(p.SkillActive);
        world.Step(new PlayerInput { Skill = true });
        // An unchanged LastSkillCastTick shows the cast right after expiry was refused by the
        // cooldown.
        Assert.Equal(cast, p.LastSkillCastTick);
        world.Step(new PlayerInput(), Cooldown);
        world.Step(new PlayerInput { Skill = true });
        Assert.True(p.SkillActive);
        Assert.True(p.LastSkillCastTick > cast);
    }

    [Fact]
    public void ChainsBindTheNearestPlayerInFrontUntilTheBindEnds()
    {
        var (world, p) = With(SkillType.Chains);
        var (near, far) = (world.Players[1], world.Players[2]);
        // `near` is closer but behind the facing direction, so the bind must skip it and take
        // `far` at Z 6.
        near.Position = new Vector3(0f, 0f, -1f); // behind
        far.Position = new Vector3(1f, 0f, 6f);
        world.Step(new PlayerInput { Skill = true });
        Assert.Equal(far.Id, p.BindTargetId);
        Assert.True(world.Tick < far.BoundUntilTick);
        world.Step(new PlayerInput(), (int)(SimConfig.BindTime * SimConfig.TickRate));
        // After BindTime in ticks, the world tick has reached BoundUntilTick and the bind is over.
        Assert.False(world.Tick < far.BoundUntilTick);

        (world, p) = With(SkillType.Chains); // no one in range
        // The other players now sit at Z -14, behind and about 19.8 units away, so no target is
        // found and BindTargetId stays -1.
        world.Step(new PlayerInput { Skill = true });
        Assert.Equal(-1, p.BindTargetId);
    }

    [Fact]
    public void ShurikenFlashBlindsAndHurtsOnlyThePlayersInFront()
    {
        var (world, _) = With(SkillType.Shuriken);
        var (front, behind) = (world.Players[1], world.Players[2]);
        front.Position = new Vector3(1f, 0f, 5f);
        // At Z -2 this player is behind the caster and must keep full HP.
        behind.Position = new Vector3(0f, 0f, -2f);
        world.Step(new PlayerInput { Skill = true });
        Assert.Equal(ConditionType.FlashBlind, front.Condition);
        Assert.Equal(SimConfig.MaxHp - SimConfig.ShurikenDamage, front.Hp);
        Assert.Equal(SimConfig.MaxHp, behind.Hp);
    }

    [Theory]
    [InlineData(SkillType.Invincible, true, 0f)]
    [InlineData(SkillType.Invincible, false, 0f)]
    [InlineData(SkillType.LaserSword, true, 0f)]
    [InlineData(SkillType.LaserSword, false, 1f)]
    [InlineData(SkillType.Shield, true, 0.5f)]
    [InlineData(SkillType.Shield, false, 1f)]
    public void DefensiveSkillsChangeOnlyTheHitsTheyCover(SkillType skill, bool facingAttacker, float factor)
    {
        // The attacker's own Cloak plays no part; the expected damage is the first Sword
        // normal-combo hit.
        var (world, a) = With(SkillType.Cloak);
        var t = world.Players[1];
        t.Position = new Vector3(0f, 0f, 1.5f);
        // Yaw π faces -Z, toward the attacker at the origin; yaw 0 turns the target's back to it.
        t.FacingYaw = facingAttacker ? MathF.PI : 0f;
        t.EquippedSkill = skill;
        t.SkillActive = true;
        // A large timer keeps the skill active for the whole swing.
        t.SkillTimer = 100f;
        world.Step(new PlayerInput { Attack = true });
        while (a.AttackPhase != AttackPhase.Recovery) world.Step(new PlayerInput());
        // The factor scales the base hit, e.g. a Shield facing the attacker with 20 base damage
        // leaves MaxHp minus 10.
        Assert.Equal(SimConfig.MaxHp - Melee.Get(WeaponType.Sword, AttackKind.NormalCombo, 0).Damage * factor, t.Hp);
        // Only a LaserSword facing the attacker records a block, seen as a ShieldBlockTick within
        // the last 20 ticks.
        Assert.Equal(skill == SkillType.LaserSword && facingAttacker, world.Tick - t.ShieldBlockTick < 20);
    }

    [Fact]
    public void AnchorPullsToTheWallItAimsAtAndFindsNothingOutOfRange()
    {
        var (world, p) = With(SkillType.Anchor);
        world.Step(new PlayerInput { Skill = true });
        // Phase 1 is the charge that lasts AnchorChargeTime, phase 2 the pull, phase 0 idle.
        Assert.Equal(1, p.AnchorPhase);
        world.Step(new PlayerInput(), (int)(SimConfig.AnchorChargeTime * SimConfig.TickRate) + 1);
        Assert.Equal(2, p.AnchorPhase);
        // Aimed level along +Z from eye height, the anchor lands on the wall at ArenaHalfSize.
        Assert.Equal(new Vector3(0f, SimConfig.EyeHeight, SimConfig.ArenaHalfSize), p.AnchorPoint);
        // Up to 200 steps of pulling; the loop stops as soon as the phase leaves 2.
        for (int i = 0; i < 200 && p.AnchorPhase == 2; i++) world.Step(new PlayerInput());
        Assert.Equal(0, p.AnchorPhase);
        Assert.True(Vector3.Distance(p.AnchorPoint, p.Position) < 1f);

        (world, p) = With(SkillType.Anchor);
        // Pitch 1 radian aims steeply upward, so the charge finds nothing in range and the anchor
        // falls back to phase 0.
        world.Step(new PlayerInput { Skill = true, Pitch = 1f }, (int)(SimConfig.AnchorChargeTime * SimConfig.TickRate) + 2);
        Assert.Equal(0, p.AnchorPhase);
    }
}
