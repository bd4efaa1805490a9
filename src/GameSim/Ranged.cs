namespace GameSim;

/// <summary>One gun: damage a shot (the rail gun's at full charge), seconds between shots, magazine, range, reload.</summary>
public readonly record struct GunSpec(float Damage, float Interval, int Magazine, float Range, float Reload);

public static class Ranged
{
    private static readonly Dictionary<WeaponType, GunSpec> Guns = new()
    {
        [WeaponType.Revolver] = new(14f, 0.18f, 12, 40f, 1.4f),
        [WeaponType.RifleBurst] = new(9f, 0.07f, 24, 60f, 1.6f),
        [WeaponType.Rifle] = new(22f, 0.30f, 8, 80f, 1.8f),
        [WeaponType.Shotgun] = new(30f, 0.70f, 5, 14f, 2.0f),
        [WeaponType.RailGun] = new(70f, 0.50f, 3, 120f, 2.4f),
    };

    public static GunSpec Spec(WeaponType weapon) => Guns[weapon];

    public static float ReloadTime(WeaponType weapon) => Guns[weapon].Reload;
}
