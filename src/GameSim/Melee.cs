/*
 * Holds the fixed melee move table the simulation reads during attacks. Each of the four kits is
 * built once by MakeKit, which derives the four combo hits from one base range, arc, damage and
 * pace and takes the strong, dash and aerial moves as given. Get picks one AttackSpec by attack
 * kind and combo index, and Kit and IsMelee both rely on the melee weapons being the first four
 * WeaponType values.
 */
namespace GameSim;

/// <summary>One melee attack: phase times in seconds, reach, arc, damage and the condition it leaves.</summary>
public struct AttackSpec
{
    public float Windup, Active, Recovery;
    public float Range, ArcDeg, Damage;
    public ConditionType Condition;
    public float ConditionDuration;

    public AttackSpec(float windup, float active, float recovery, float range, float arcDeg, float damage,
        ConditionType condition = ConditionType.None, float conditionDuration = 0f)
    {
        Windup = windup; Active = active; Recovery = recovery;
        Range = range; ArcDeg = arcDeg; Damage = damage;
        Condition = condition; ConditionDuration = conditionDuration;
    }
}

/// <summary>A melee weapon's moves: four combo hits, strong, dash and aerial.</summary>
public sealed class MeleeKit
{
    public bool DashIsLunge;
    public int StrongSpins;
    /// <summary>
    /// Indexed by PlayerState.ComboIndex, which the simulation keeps in 0..3.
    /// </summary>
    public AttackSpec[] Combo = new AttackSpec[4];
    public AttackSpec Strong, Dash, Aerial;
}

public static class Melee
{
    // Blast pose is timed by 0.7 s on the client.
    private const float Stumble = 0.7f;

    /// <summary>
    /// Kit indexes this array by (int)weapon, so the entries must follow the WeaponType order
    /// Sword, Gauntlet, Spear, Hammer.
    /// </summary>
    private static readonly MeleeKit[] Kits =
    {
        // Sword
        MakeKit(true, 1, 2.2f, 120f, 8f, 1f,
            strong: new(0.30f, 0.25f, 0.40f, 2.6f, 360f, 18f, ConditionType.Stunned, 1f),
            dash: new(0.12f, 0.25f, 0.30f, 2.0f, 90f, 12f),
            aerial: new(0.30f, 0.30f, 0.35f, 3.0f, 360f, 16f, ConditionType.BlastStumbled, Stumble)),
        // Gauntlet: spin dash
        MakeKit(false, 0, 1.6f, 80f, 6f, 0.8f,
            strong: new(0.25f, 0.20f, 0.35f, 1.8f, 70f, 16f, ConditionType.BlastStumbled, Stumble), // uppercut
            dash: new(0.12f, 0.35f, 0.30f, 2.0f, 360f, 10f),
            aerial: new(0.25f, 0.30f, 0.35f, 2.6f, 360f, 14f, ConditionType.BlastStumbled, Stumble)),
        // Spear
        MakeKit(true, 2, 2.9f, 50f, 9f, 1.1f,
            strong: new(0.30f, 0.30f, 0.40f, 3.0f, 360f, 16f),
            dash: new(0.14f, 0.30f, 0.30f, 3.2f, 60f, 13f),
            aerial: new(0.30f, 0.30f, 0.40f, 4.5f, 40f, 16f, ConditionType.BlastStumbled, Stumble)), // ground crack forward
        // Hammer: spin dash
        MakeKit(false, 0, 2.4f, 140f, 11f, 1.4f,
            strong: new(0.35f, 0.50f, 0.45f, 2.2f, 100f, 20f, ConditionType.BlastRooted, 1.2f), // brace
            dash: new(0.16f, 0.40f, 0.35f, 2.4f, 360f, 14f),
            aerial: new(0.35f, 0.30f, 0.45f, 3.4f, 360f, 22f, ConditionType.BlastStumbled, Stumble)),
    };

    // Combo hits Slow; the fourth hits harder and Stuns. `pace` stretches windup and recovery.
    private static MeleeKit MakeKit(bool lunge, int spins, float range, float arc, float damage,
        float pace, AttackSpec strong, AttackSpec dash, AttackSpec aerial)
    {
        var kit = new MeleeKit { DashIsLunge = lunge, StrongSpins = spins, Strong = strong, Dash = dash, Aerial = aerial };
        // Active time is not scaled by pace; for the Hammer (pace 1.4) each of the first three
        // hits has windup 0.14, active 0.10 and recovery 0.308.
        for (int i = 0; i < 3; i++)
            kit.Combo[i] = new(0.10f * pace, 0.10f, 0.22f * pace, range, arc, damage, ConditionType.Slowed, 0.5f);
        // For the Hammer the fourth hit gets windup 0.224, recovery 0.49, range 2.64 and damage
        // 17.6.
        kit.Combo[3] = new(0.16f * pace, 0.12f, 0.35f * pace, range * 1.1f, arc, damage * 1.6f, ConditionType.Stunned, 0.8f);
        return kit;
    }

    /// <summary>
    /// Holds only while Sword to Hammer are the first four enum values.
    /// </summary>
    public static bool IsMelee(WeaponType weapon) => weapon <= WeaponType.Hammer;

    /// <summary>
    /// Only melee weapons have kits; a ranged weapon's index would fall past the four entries.
    /// </summary>
    public static MeleeKit Kit(WeaponType weapon) => Kits[(int)weapon];

    public static AttackSpec Get(WeaponType weapon, AttackKind kind, int comboIndex)
    {
        var kit = Kit(weapon);
        // comboIndex matters only for NormalCombo; AttackKind.None yields an all-zero spec.
        return kind switch
        {
            AttackKind.NormalCombo => kit.Combo[comboIndex],
            AttackKind.StrongCombo => kit.Strong,
            AttackKind.Dash => kit.Dash,
            AttackKind.Aerial => kit.Aerial,
            _ => default,
        };
    }
}
