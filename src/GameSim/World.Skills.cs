/*
 * Handles the equipped skill each tick, after the player's condition is aged and before movement.
 * UpdateSkills counts down timed skills, cycles the equipped one, casts under a shared cooldown in
 * ticks and steps an anchor in progress. Cast records the cast tick first, then binds the nearest
 * player in front, starts the anchor, or switches on a timed skill; Shuriken also deals damage at
 * cast. The anchor runs as phases in AnchorPhase, with UpdateAnchor choosing the target point and
 * AnchorMotion overriding velocity while pulling.
 */
using System.Numerics;

namespace GameSim;

// Skills: cycling, casting under a cooldown, timed skills, Chains' bind, Shuriken's blind and Anchor's pull.
public sealed partial class World
{
    private static bool Using(PlayerState p, SkillType skill) => p.SkillActive && p.EquippedSkill == skill;

    private void UpdateSkills(PlayerState p, in PlayerInput input)
    {
        // The timer only counts down while the skill is active.
        if (p.SkillActive && (p.SkillTimer -= Dt) <= 0f) p.SkillActive = false;
        if (input.NextSkill)
        {
            // The active skill ends rather than pass its effect on to the next one.
            p.EquippedSkill = (SkillType)(((int)p.EquippedSkill + 1) % Enum.GetValues<SkillType>().Length);
            p.SkillActive = false;
        }
        // A cast at tick 100 allows the next one from tick 460; this holds for every skill.
        if (input.Skill && Tick - p.LastSkillCastTick >= SimConfig.SkillCooldown * SimConfig.TickRate) Cast(p);
        if (p.AnchorPhase != 0) UpdateAnchor(p, input);
    }

    private void Cast(PlayerState p)
    {
        // Stamped before the switch, so a Chains cast that finds nobody still uses up the
        // cooldown.
        p.LastSkillCastTick = Tick;
        switch (p.EquippedSkill)
        {
            case SkillType.Chains:
                // Picks the closest player within 12 units and a 90 degree arc; MinBy gives null
                // when none qualifies.
                var nearest = Players.Values
                    .Where(o => o != p && InReach(p, o, SimConfig.ChainsRange, SimConfig.ChainsArcDeg))
                    .MinBy(o => Vector3.Distance(o.Position, p.Position));
                if (nearest == null) break;
                p.BindTargetId = nearest.Id;
                // BindTime 2.5 at 60 ticks per second binds for 150 ticks, during which IsHeld
                // stops the target.
                nearest.BoundUntilTick = Tick + (int)(SimConfig.BindTime * SimConfig.TickRate);
                break;
            case SkillType.Anchor:
                p.AnchorPhase = 1;
                p.AnchorTime = 0f;
                break;
            default:
                // LaserSword, Shield, Shuriken, Invincible and Cloak all run for SkillTime;
                // casting again while active restarts the timer.
                p.SkillActive = true;
                p.SkillTimer = SimConfig.SkillTime;
                if (p.EquippedSkill == SkillType.Shuriken)
                    foreach (var o in Players.Values.Where(o => o != p && InReach(p, o, SimConfig.ShurikenRange, SimConfig.ShurikenArcDeg)))
                        Damage(p, o, SimConfig.ShurikenDamage, ConditionType.FlashBlind, SimConfig.FlashBlindTime);
                break;
        }
    }

    // Phase 1 charges, then aims along the look at a wall or the floor; phase 2 pulls until near or out of time.
    private static void UpdateAnchor(PlayerState p, in PlayerInput input)
    {
        // The charge waits AnchorChargeTime, then aims once along the look direction.
        p.AnchorTime += Dt;
        if (p.AnchorPhase == 1)
        {
            if (p.AnchorTime < SimConfig.AnchorChargeTime) return;
            var eye = p.Position + new Vector3(0f, SimConfig.EyeHeight, 0f);
            var dir = Look(input.Yaw, input.Pitch);
            float t = RayToSurface(eye, dir);
            // A surface farther than AnchorRange cancels the anchor with no pull, though the
            // cooldown is already spent.
            if (t > SimConfig.AnchorRange)
            {
                p.AnchorPhase = 0;
                return;
            }
            p.AnchorPhase = 2;
            p.AnchorPoint = eye + dir * t;
            p.AnchorTime = 0f;
            // The pull counts as airborne, so touching the floor lands the player through the
            // normal landing check.
            SetState(p, MovementState.Airborne);
        }
        else if (Vector3.Distance(p.AnchorPoint, p.Position) < 1f || p.AnchorTime >= SimConfig.AnchorPullTime)
            p.AnchorPhase = 0;
    }

    private static void AnchorMotion(PlayerState p)
    {
        // AnchorMotion runs after AttackMotion, so a pull overrides attack motion at
        // AnchorPullSpeed.
        if (p.AnchorPhase == 2) p.Velocity = Vector3.Normalize(p.AnchorPoint - p.Position) * SimConfig.AnchorPullSpeed;
    }
}
