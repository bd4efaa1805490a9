/*
 * Declares the shared vocabulary of the simulation: the enums for weapons, attacks, conditions,
 * movement and skills, the per-player state the World mutates each tick, and the per-tick input it
 * consumes. Several enum orders matter, because other code compares, increments or indexes by
 * their numeric values. Vectors here are System.Numerics ones.
 */
using System.Numerics;

namespace GameSim;

/// <summary>
/// The order matters: melee weapons come first because Melee.IsMelee compares against Hammer and
/// Melee.Kit indexes by value.
/// </summary>
public enum WeaponType { Sword, Gauntlet, Spear, Hammer, Revolver, RifleBurst, Rifle, Shotgun, RailGun }
public enum AttackKind { None, NormalCombo, StrongCombo, Dash, Aerial }
/// <summary>
/// AdvanceAttack steps a phase by adding one, so Startup, Active and Recovery must stay in this
/// order.
/// </summary>
public enum AttackPhase { Idle, Startup, Active, Recovery }
public enum ConditionType { None, Slowed, FlashBlind, BlastRooted, Stunned, BlastStumbled }
public enum MovementState { Grounded, Airborne, WallRun, Dodge }
/// <summary>
/// NextSkill cycles through these seven values in order and wraps to LaserSword.
/// </summary>
public enum SkillType { LaserSword, Shield, Chains, Shuriken, Invincible, Cloak, Anchor }

/// <summary>One player's whole simulated state; the client draws from it.</summary>
public sealed class PlayerState
{
    // Tick stamps start here so that no effect shows at tick 0.
    public const int Never = -100000;

    /// <summary>
    /// AddPlayer assigns the player count, so ids run 0, 1, 2 in order of adding.
    /// </summary>
    public int Id;
    public Vector3 SpawnPoint;
    public Vector3 Position;
    public Vector3 Velocity;
    public float FacingYaw;

    public MovementState State;
    public float StateTime;
    public bool TouchingWall;
    public Vector3 WallNormal;
    public bool WallRunSpent;
    public bool AirborneFromJump;
    public bool JumpStartedFromSprint;
    public float DodgeDirX, DodgeDirZ;

    public float Hp;
    public int Deaths;
    public float LastDamageTaken;
    public int LastHitByPlayerId = -1;
    public Vector3 LastHitDir;
    public ConditionType Condition;
    public float ConditionTime;
    public float ConditionDuration;

    public WeaponType ActiveWeapon;
    public AttackKind CurrentAttack;
    public AttackPhase AttackPhase;
    public float AttackTime;
    public int ComboIndex;
    public bool GuardActive;
    /// <summary>
    /// Ids already hit by the current attack; StartAttack clears it so each attack hits a player at
    /// most once.
    /// </summary>
    public readonly HashSet<int> HitThisAttack = new();

    public int Ammo;
    public float ReloadTimer;
    public float ShotCooldown;
    public int BurstLeft;
    public int LastShotTick = -1;
    public Vector3 LastShotFrom;
    public Vector3 LastShotHit;
    public int ShotIndex;
    public bool RailCharging;
    public float RailCharge;

    public SkillType EquippedSkill;
    public bool SkillActive;
    public float SkillTimer;
    /// <summary>
    /// With Never, Tick - LastSkillCastTick is already far past the cooldown at tick 0, so the
    /// first cast is allowed.
    /// </summary>
    public int LastSkillCastTick = Never;
    public int ShieldBlockTick = Never;
    public int AnchorPhase; // 0 none, 1 charging, 2 pulling
    public float AnchorTime;
    public Vector3 AnchorPoint;
    /// <summary>
    /// -1 until a Chains cast finds a target.
    /// </summary>
    public int BindTargetId = -1;
    public int BoundUntilTick = Never;
}

/// <summary>One player's input for one tick. Held keys, edges pressed this tick, and a weapon to select.</summary>
public struct PlayerInput
{
    public float MoveForward, MoveRight; // -1..1
    public float Yaw, Pitch;
    public bool Sprint, Guard, AttackHeld;
    /// <summary>
    /// These are edges for this tick, while Sprint, Guard and AttackHeld are held states.
    /// </summary>
    public bool Jump, Dodge, Attack, Strong, Reload, Skill, NextSkill;
    /// <summary>
    /// Null keeps the current weapon.
    /// </summary>
    public WeaponType? SelectWeapon;
}
