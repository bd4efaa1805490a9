/*
 * Exercises the ranged-weapon rules of the simulation through xUnit facts. One fact drives the
 * full client harness to check what a hit leaves on screen. The rest build a bare world through
 * Armed, step it with scripted PlayerInput values and read back player state such as Hp, Ammo,
 * ShotIndex and LastShotHit. Each fact starts from a fresh world, but within a fact the steps
 * build on each other, so their order matters.
 */
using System.Numerics;
using GameSim;

namespace Client.Tests;

public class RangedTests
{
    [Fact]
    public void AShotAtAnotherPlayerDrawsATracerAndDamagesIt()
    {
        using var game = Harness.Start();
        var target = game._world.Players[1];
        // Puts the shooter 4 units short of the target on Z so its forward aim crosses it; the
        // small negative pitch on the shot tilts the ray slightly downward into the body.
        game._world.Players[0].Position = target.Position - new Vector3(0f, 0f, 4f);
        game._world.Step(new PlayerInput { SelectWeapon = WeaponType.Rifle });
        game._world.Step(new PlayerInput { Attack = true, Pitch = -0.1f });
        // One rendered frame is needed before the client's tracer list and hit marker reflect the
        // shot.
        game.Frames(1);
        Assert.Equal(SimConfig.MaxHp - Ranged.Spec(WeaponType.Rifle).Damage, target.Hp);
        var tracer = Assert.Single(game._tracers);
        // The tracer should end on the side of the target facing the shooter, at its center Z
        // minus PlayerRadius, to 2 decimals.
        Assert.Equal(target.Position.Z - SimConfig.PlayerRadius, tracer.To.Z, 2);
        Assert.True(game._hitMarker > 0f);
    }

    // Player 0 at the origin holding `weapon`, looking along +Z; the others out of the way.
    private static (World, PlayerState) Armed(WeaponType weapon)
    {
        var world = Harness.NewWorld();
        world.Players[0].Position = Vector3.Zero;
        world.Players[1].Position = new Vector3(-8f, 0f, -8f);
        world.Players[2].Position = new Vector3(8f, 0f, -8f);
        // One step applies the weapon switch so later attacks use that weapon.
        world.Step(new PlayerInput { SelectWeapon = weapon });
        return (world, world.Players[0]);
    }

    [Fact]
    public void TheRayTakesTheNearestPlayerElseStopsAtAWallTheFloorOrItsRange()
    {
        var (world, p) = Armed(WeaponType.Rifle);
        var (near, far) = (world.Players[1], world.Players[2]);
        near.Position = new Vector3(0f, 0f, 5f);
        // `near` sits at Z 5 and `far` at Z 3, so the ray must stop at `far`, the closer one, and
        // leave `near` untouched.
        far.Position = new Vector3(0f, 0f, 3f);
        world.Step(new PlayerInput { Attack = true }, 20);
        Assert.Equal(SimConfig.MaxHp, near.Hp);
        Assert.True(far.Hp < SimConfig.MaxHp);

        // With both players moved aside, the level eye-height shot runs along +Z until the arena
        // wall at ArenaHalfSize.
        far.Position = near.Position = new Vector3(-8f, 0f, -8f);
        world.Step(new PlayerInput { Attack = true }, 20);
        Assert.Equal(SimConfig.ArenaHalfSize, p.LastShotHit.Z, 3);
        // Pitching down 0.5 makes the ray meet the floor at Y 0 before it can reach the wall.
        world.Step(new PlayerInput { Attack = true, Pitch = -0.5f }, 20);
        Assert.Equal(0f, p.LastShotHit.Y, 3);
        near.Position = new Vector3(0f, 0f, 1f);
        p.Position = new Vector3(0f, 1.3f, 0f); // from above, down through the top of its head
        // Pitch -π/4 aims 45 degrees down, so the ray drops one unit per unit forward and can only
        // find the player at Z 1.
        world.Step(new PlayerInput { Attack = true, Pitch = -MathF.PI / 4f });
        Assert.True(near.Hp < SimConfig.MaxHp);

        (world, p) = Armed(WeaponType.Shotgun);
        world.Step(new PlayerInput { Attack = true });
        // With nobody in front, the shotgun ray stops at exactly its Range from the eye point
        // above the origin rather than at a wall.
        Assert.Equal(Ranged.Spec(WeaponType.Shotgun).Range, Vector3.Distance(p.LastShotHit, new Vector3(0f, SimConfig.EyeHeight, 0f)), 3);
    }

    [Fact]
    public void AnEmptyMagazineOrReloadRefillsAfterTheReloadTime()
    {
        var (world, p) = Armed(WeaponType.Shotgun);
        var gun = Ranged.Spec(WeaponType.Shotgun);
        // Sixty ticks after each attack give the gun time to fire again; after Magazine shots it
        // is empty and has begun reloading without a Reload input.
        for (int i = 0; i < gun.Magazine; i++) world.Step(new PlayerInput { Attack = true }, 60);
        Assert.Equal(0, p.Ammo);
        Assert.True(p.ReloadTimer > 0f);
        world.Step(new PlayerInput { Attack = true });
        Assert.Equal(gun.Magazine, p.ShotIndex); // no shot while reloading
        // Reload seconds become ticks by multiplying by TickRate, e.g. 1.5 s at 60 ticks per
        // second gives 90 idle steps.
        world.Step(new PlayerInput(), (int)(gun.Reload * SimConfig.TickRate));
        Assert.Equal(gun.Magazine, p.Ammo);

        world.Step(new PlayerInput { Attack = true });
        // A manual Reload after one shot sets ReloadTimer to the full Reload time on that same
        // step.
        world.Step(new PlayerInput { Reload = true });
        Assert.Equal(gun.Reload, p.ReloadTimer);
        // The extra tick covers the fraction lost when Reload * TickRate is cast to int.
        world.Step(new PlayerInput(), (int)(gun.Reload * SimConfig.TickRate) + 1);
        Assert.Equal(gun.Magazine, p.Ammo);
    }

    [Fact]
    public void ABurstIsThreeShotsAndTheRevolversAlternateHands()
    {
        var (world, p) = Armed(WeaponType.RifleBurst);
        // Thirty ticks of held Attack fire one burst: three shots from one trigger, taking three
        // rounds from the magazine.
        world.Step(new PlayerInput { Attack = true }, 30);
        Assert.Equal(3, p.ShotIndex);
        Assert.Equal(Ranged.Spec(WeaponType.RifleBurst).Magazine - 3, p.Ammo);

        (world, p) = Armed(WeaponType.Revolver);
        world.Step(new PlayerInput { Attack = true }, 30);
        // The sign of LastShotFrom.X tells which hand fired the latest shot.
        float first = p.LastShotFrom.X;
        world.Step(new PlayerInput { Attack = true }, 30);
        Assert.Equal(2, p.ShotIndex);
        Assert.True(first > 0f && p.LastShotFrom.X < 0f); // left hand (+X at yaw 0), then right
    }

    /// <summary>
    /// Charges the rail gun for chargeTicks with AttackHeld, releases with one empty input and
    /// returns the HP the target at Z 6 lost.
    /// </summary>
    private static float RailDamage(int chargeTicks)
    {
        var (world, p) = Armed(WeaponType.RailGun);
        var target = world.Players[1];
        target.Position = new Vector3(0f, 0f, 6f);
        world.Step(new PlayerInput { AttackHeld = true }, chargeTicks);
        Assert.True(p.RailCharging);
        Assert.Equal(SimConfig.MaxHp, target.Hp); // nothing fires while held
        world.Step(new PlayerInput());
        Assert.False(p.RailCharging);
        return SimConfig.MaxHp - target.Hp;
    }

    [Fact]
    public void RailDamageGrowsWithCharge()
    {
        // Half a second against two seconds of charge: four times the hold must give more than 1.9
        // times the damage.
        float half = RailDamage(SimConfig.TickRate / 2);
        Assert.True(half > 0f);
        Assert.True(RailDamage(SimConfig.TickRate * 2) > half * 1.9f);
    }

    [Fact]
    public void SelectingAWeaponResetsAttackReloadAndCharge()
    {
        var (world, p) = Armed(WeaponType.Sword);
        world.Step(new PlayerInput { Attack = true });
        world.Step(new PlayerInput { SelectWeapon = WeaponType.Rifle });
        // Switching weapons mid-swing returns the sword's attack to Idle.
        Assert.Equal(AttackPhase.Idle, p.AttackPhase);

        world.Step(new PlayerInput { Attack = true }, 20);
        world.Step(new PlayerInput { Reload = true });
        world.Step(new PlayerInput { SelectWeapon = WeaponType.RailGun });
        // Switching during a reload cancels it, and the new weapon starts with a full magazine.
        Assert.Equal(0f, p.ReloadTimer);
        Assert.Equal(Ranged.Spec(WeaponType.RailGun).Magazine, p.Ammo);

        world.Step(new PlayerInput { AttackHeld = true }, 20);
        int shots = p.ShotIndex;
        // Reselecting the same weapon while charging, with AttackHeld false, still drops the
        // charge, whereas a plain release fires it as RailDamage shows.
        world.Step(new PlayerInput { SelectWeapon = WeaponType.RailGun, AttackHeld = false });
        Assert.False(p.RailCharging);
        Assert.Equal(0f, p.RailCharge);
        Assert.Equal(shots, p.ShotIndex); // the charge was dropped, not fired
    }
}
