/*
 * Runs the melee state machine and applies all damage. UpdateMelee picks which attack a press
 * starts, StartAttack resets the attack state, and AdvanceAttack moves through startup, active and
 * recovery by accumulated time, hitting each player in reach once during the active phase. Every
 * hit, skill damage included, goes through Damage, which applies invincibility, front blocks,
 * guard halving, the inflicted condition and death with immediate Respawn. AttackMotion is called
 * from Move to override velocity while an attack runs.
 */
using System.Numerics;

namespace GameSim;

// Melee attacks, and the one damage path for melee, shots and skills.
public sealed partial class World
{
    /// <summary>
    /// Selecting any weapon, even the current one, cancels the attack, guard, reload and rail
    /// charge and refills a gun's magazine; melee weapons get zero ammo.
    /// </summary>
    private void SelectWeapon(PlayerState p, WeaponType weapon)
    {
        p.ActiveWeapon = weapon;
        p.CurrentAttack = AttackKind.None;
        p.AttackPhase = AttackPhase.Idle;
        p.AttackTime = 0f;
        p.GuardActive = false;
        p.ReloadTimer = p.ShotCooldown = p.RailCharge = 0f;
        p.RailCharging = false;
        p.BurstLeft = 0;
        p.Ammo = Melee.IsMelee(weapon) ? 0 : Ranged.Spec(weapon).Magazine;
    }

    /// <summary>
    /// Time is summed in Dt steps, so a 0.5 s Slowed lasts about 30 ticks at 60 Hz.
    /// </summary>
    private static void AgeCondition(PlayerState p)
    {
        if (p.Condition == ConditionType.None) return;
        p.ConditionTime += Dt;
        if (p.ConditionTime < p.ConditionDuration) return;
        p.Condition = ConditionType.None;
        p.ConditionTime = p.ConditionDuration = 0f;
    }

    private void UpdateMelee(PlayerState p, in PlayerInput input)
    {
        if (!IsHeld(p))
        {
            // A press from idle chooses aerial if airborne, dash if grounded, sprinting and
            // moving, else the first combo hit; presses during startup or active are ignored.
            if (input.Attack && p.AttackPhase == AttackPhase.Idle)
            {
                bool moving = input.MoveForward != 0f || input.MoveRight != 0f;
                // A press while wall-running or dodging falls through to the first combo hit.
                StartAttack(p, p.State == MovementState.Airborne ? AttackKind.Aerial
                    : p.State == MovementState.Grounded && input.Sprint && moving ? AttackKind.Dash
                    : AttackKind.NormalCombo, 0);
            }
            else if (input.Attack && p.AttackPhase == AttackPhase.Recovery && p.CurrentAttack == AttackKind.NormalCombo)
                StartAttack(p, AttackKind.NormalCombo, (p.ComboIndex + 1) % 4);
            else if (input.Strong && p.AttackPhase == AttackPhase.Idle)
                StartAttack(p, AttackKind.StrongCombo, 0);
        }
        // An attack already under way keeps advancing even when the player is held.
        if (p.AttackPhase != AttackPhase.Idle) AdvanceAttack(p);
        // Guard only holds while no attack runs, so guarding and attacking never overlap.
        p.GuardActive = input.Guard && p.AttackPhase == AttackPhase.Idle;
    }

    private static void StartAttack(PlayerState p, AttackKind kind, int comboIndex)
    {
        p.CurrentAttack = kind;
        p.ComboIndex = comboIndex;
        p.AttackPhase = AttackPhase.Startup;
        p.AttackTime = 0f;
        p.HitThisAttack.Clear();
    }

    /// <summary>
    /// Advances at most one phase per tick and carries the leftover time into the next phase; a
    /// 0.10 s windup at Dt 1/60 ends after about 6 ticks.
    /// </summary>
    private void AdvanceAttack(PlayerState p)
    {
        // CurrentAttack is not None here because the phase is not Idle.
        var spec = Melee.Get(p.ActiveWeapon, p.CurrentAttack, p.ComboIndex);
        float duration = p.AttackPhase switch
        {
            AttackPhase.Startup => spec.Windup, AttackPhase.Active => spec.Active, _ => spec.Recovery,
        };
        p.AttackTime += Dt;
        if (p.AttackTime >= duration)
        {
            p.AttackTime -= duration;
            p.AttackPhase = p.AttackPhase == AttackPhase.Recovery ? AttackPhase.Idle : p.AttackPhase + 1;
            if (p.AttackPhase == AttackPhase.Idle)
            {
                p.CurrentAttack = AttackKind.None;
                p.AttackTime = 0f;
            }
        }
        // Hits are tested on every active tick, starting the tick the phase turns Active, but
        // HitThisAttack limits each target to one hit.
        if (p.AttackPhase != AttackPhase.Active) return;
        foreach (var other in Players.Values)
            if (other != p && !p.HitThisAttack.Contains(other.Id) && InReach(p, other, spec.Range, spec.ArcDeg))
            {
                p.HitThisAttack.Add(other.Id);
                Damage(p, other, spec.Damage, spec.Condition, spec.ConditionDuration);
            }
    }

    /// <summary>Melee moves the body: grounded attacks root it, a dash lunges, an aerial hangs then slams.</summary>
    private static void AttackMotion(PlayerState p)
    {
        // Called after the movement state sets velocity and before the position moves, so it wins
        // over walking, jumping and gravity.
        if (p.AttackPhase == AttackPhase.Idle) return;
        // An aerial hangs in place through startup and drops at SlamSpeed while active; recovery
        // returns to normal airborne motion.
        if (p.CurrentAttack == AttackKind.Aerial && p.AttackPhase != AttackPhase.Recovery)
            p.Velocity = p.AttackPhase == AttackPhase.Startup ? Vector3.Zero : new Vector3(0f, -SimConfig.SlamSpeed, 0f);
        else if (p.State == MovementState.Grounded)
            p.Velocity = p.CurrentAttack == AttackKind.Dash && p.AttackPhase == AttackPhase.Active
                ? Forward(p.FacingYaw) * SimConfig.DashSpeed
                : Vector3.Zero;
    }

    /// <summary>Within range of the attacker, and within arcDeg/2 of its facing.</summary>
    private static bool InReach(PlayerState attacker, PlayerState target, float range, float arcDeg)
    {
        // Range uses full 3D distance while the arc uses only the horizontal direction.
        var d = target.Position - attacker.Position;
        if (d.Length() > range) return false;
        var flat = Flat(d);
        // A target almost directly above or below the attacker counts as in the arc.
        if (flat.LengthSquared() < 1e-4f) return true;
        // Half the arc is compared as a cosine: an arc of 120 degrees accepts a dot of at least
        // cos 60 = 0.5.
        return Vector3.Dot(Vector3.Normalize(flat), Forward(attacker.FacingYaw)) >= MathF.Cos(arcDeg * 0.5f * MathF.PI / 180f);
    }

    private void Damage(PlayerState attacker, PlayerState target, float amount, ConditionType condition, float conditionDuration)
    {
        // An invincible target takes no damage, no condition and no hit record.
        if (Using(target, SkillType.Invincible)) return;
        var dir = Flat(target.Position - attacker.Position);
        dir = dir.LengthSquared() > 1e-4f ? Vector3.Normalize(dir) : Forward(attacker.FacingYaw);
        // dir points from attacker to target, so it opposes the target's facing when the attacker
        // is in front: a target facing +Z hit from +Z gets dir -Z and a dot of -1.
        bool fromFront = Vector3.Dot(Forward(target.FacingYaw), dir) < 0f;
        if (fromFront && Using(target, SkillType.LaserSword))
        {
            target.ShieldBlockTick = Tick;
            return;
        }
        // A front guard or Shield halves damage and cancels the condition: an 18-point strong hit
        // does 9.
        if (fromFront && (target.GuardActive || Using(target, SkillType.Shield)))
        {
            amount *= 0.5f;
            condition = ConditionType.None;
        }
        target.Hp -= amount;
        target.LastDamageTaken = amount;
        target.LastHitByPlayerId = attacker.Id;
        target.LastHitDir = dir;
        if (condition != ConditionType.None)
        {
            // A new condition replaces any current one and restarts its timer.
            target.Condition = condition;
            target.ConditionTime = 0f;
            target.ConditionDuration = conditionDuration;
        }
        // Death respawns at once, after the hit record fields are set.
        if (target.Hp <= 0f)
        {
            target.Deaths++;
            Respawn(target);
        }
    }

    /// <summary>
    /// Leaves weapon, ammo, skill state and any bind as they were.
    /// </summary>
    private static void Respawn(PlayerState p)
    {
        p.Position = p.SpawnPoint;
        p.Velocity = Vector3.Zero;
        p.Hp = SimConfig.MaxHp;
        p.Condition = ConditionType.None;
        p.ConditionTime = p.ConditionDuration = 0f;
        SetState(p, MovementState.Grounded);
        p.CurrentAttack = AttackKind.None;
        p.AttackPhase = AttackPhase.Idle;
    }
}
