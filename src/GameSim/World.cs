using System.Numerics;

namespace GameSim;

/// <summary>The whole simulation: every player, stepped one tick at a time.</summary>
public sealed partial class World
{
    public int Tick;
    public readonly Dictionary<int, PlayerState> Players = new();

    private static float Dt => 1f / SimConfig.TickRate;

    public PlayerState AddPlayer(Vector3 spawnPoint, float yaw)
    {
        var p = new PlayerState
        {
            Id = Players.Count, SpawnPoint = spawnPoint, Position = spawnPoint, FacingYaw = yaw, Hp = SimConfig.MaxHp,
        };
        Players[p.Id] = p;
        return p;
    }

    public void Step(IReadOnlyDictionary<int, PlayerInput> inputs)
    {
        Tick++;
    }
}
