using Client;
using GameSim;

// SimConfig, Tuning and the working folder are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests;

internal static class Harness
{
    /// <summary>The real game, in a fresh working folder, after a few frames.</summary>
    public static ClientGame Start()
    {
        // Each game gets its own working folder, so files it writes there never carry over between
        // tests.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("client-tests").FullName);
        var game = new ClientGame();
        game.Frames(3);
        return game;
    }

    public static void Frames(this ClientGame game, int count)
    {
        for (int i = 0; i < count; i++) game.RunOneFrame();
    }

    /// <summary>A world like the game's: player 0, and players 1 and 2 four metres ahead facing it.</summary>
    public static World NewWorld()
    {
        var world = new World();
        // Players 1 and 2 stand at Z -1, four metres ahead of player 0 and 1.6 m to either side,
        // turned by π to face it.
        world.AddPlayer(new System.Numerics.Vector3(0f, 0f, -5f), 0f);
        world.AddPlayer(new System.Numerics.Vector3(-1.6f, 0f, -1f), MathF.PI);
        world.AddPlayer(new System.Numerics.Vector3(1.6f, 0f, -1f), MathF.PI);
        return world;
    }

    /// <summary>Steps the world `ticks` times with the same input for player 0 (edges only on the first tick).</summary>
    public static void Step(this World world, PlayerInput input, int ticks = 1)
    {
        for (int i = 0; i < ticks; i++)
        {
            // Only player 0 gets input; the other players get none.
            world.Step(new Dictionary<int, PlayerInput> { [0] = input });
            // One-shot presses are cleared after the first tick, while held values such as
            // movement, sprint and yaw repeat on every tick.
            input.Jump = input.Dodge = input.Attack = input.Strong = input.Reload = input.Skill = input.NextSkill = false;
            input.SelectWeapon = null;
        }
    }
}
