/*
 * Keeps the simulation's tuning values as mutable static fields that every part of the sim reads
 * directly. Export and Apply reach them by reflection, so they see every public static float field
 * and nothing else.
 */
using System.Reflection;

namespace GameSim;

/// <summary>Every tunable number of the sim. Tuning writes and reloads them through tuning.json.</summary>
public static class SimConfig
{
    /// <summary>
    /// An int const, so the float filter in Fields keeps it out of Export and Apply.
    /// </summary>
    public const int TickRate = 60;

    public static float MaxHp = 100f;
    public static float RunSpeed = 6f;
    public static float SprintSpeed = 9.5f;
    public static float AirControl = 4f;
    public static float JumpSpeed = 7.5f;
    /// <summary>
    /// With JumpSpeed 7.5 and Gravity 22 a standing jump peaks near 7.5² / 44 ≈ 1.28 and lasts
    /// about 0.68 s.
    /// </summary>
    public static float Gravity = 22f;
    public static float DodgeSpeed = 13f;
    public static float DodgeDuration = 0.35f;
    public static float WallRunTime = 1.1f;
    public static float WallRunMinSpeed = 2f;
    public static float WallRunMinHeight = 0.6f;
    public static float WallKickSpeed = 7f;
    public static float ArenaHalfSize = 16f;
    public static float WallHeight = 5f;
    public static float PlayerRadius = 0.4f;
    public static float PlayerHeight = 1.7f;
    public static float EyeHeight = 1.5f;

    public static float DashSpeed = 15f;
    public static float SlamSpeed = 22f;
    public static float RailChargeTime = 1f;

    public static float SkillTime = 4f;
    /// <summary>
    /// Checked in ticks, so 6 s means 360 ticks at TickRate 60.
    /// </summary>
    public static float SkillCooldown = 6f;
    public static float ChainsRange = 12f;
    public static float ChainsArcDeg = 90f;
    public static float BindTime = 2.5f;
    public static float ShurikenRange = 10f;
    public static float ShurikenArcDeg = 90f;
    public static float ShurikenDamage = 6f;
    public static float FlashBlindTime = 1.5f;
    public static float AnchorChargeTime = 0.45f;
    public static float AnchorRange = 30f;
    public static float AnchorPullSpeed = 20f;
    public static float AnchorPullTime = 2f;

    /// <summary>
    /// Any public static float added to this class joins Export and Apply without further code.
    /// </summary>
    private static IEnumerable<FieldInfo> Fields() =>
        typeof(SimConfig).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(float));

    /// <summary>
    /// Keys are the field names.
    /// </summary>
    public static Dictionary<string, float> Export() => Fields().ToDictionary(f => f.Name, f => (float)f.GetValue(null)!);

    /// <summary>
    /// Names missing from values keep their current setting, and keys matching no field are
    /// ignored.
    /// </summary>
    public static void Apply(Dictionary<string, float> values)
    {
        foreach (var f in Fields())
            if (values.TryGetValue(f.Name, out var v)) f.SetValue(null, v);
    }
}
