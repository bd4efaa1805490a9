/*
 * Checks the real ClientGame through Harness after a few frames, reading the vertex list and
 * per-player state Draw fills. Also drives Tuning's tuning.json round trip in a temporary working
 * folder.
 */
using System.Text.Json;
using GameSim;
using Microsoft.Xna.Framework;

namespace Client.Tests;

public class ClientGameTests
{
    [Fact]
    public void DrawsAllThreePlayersAndTheTwoOthersHpBars()
    {
        // Three frames have run, so Draw has filled _vis and _dyn.
        using var game = Harness.Start();
        Assert.Equal(3, game._vis.Count);
        Assert.All(game._vis.Values, vis => Assert.True(vis.PoseInit));
        // A full bar is one six-vertex quad of the healthy fill colour; the local player has none.
        Assert.Equal(12, game._dyn.Count(v => v.Color == new Color(110, 230, 110)));
    }

    [Fact]
    public void TuningWritesEveryValueReloadsAnEditAndIgnoresBrokenJson()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("client-tests").FullName);
        // SimConfig is process-wide, so MaxHp is restored in finally.
        float maxHp = SimConfig.MaxHp;
        try
        {
            Tuning.Init();
            var values = JsonSerializer.Deserialize<Dictionary<string, float>>(File.ReadAllText("tuning.json"))!;
            Assert.Equal(SimConfig.Export(), values);

            values["MaxHp"] = 200f;
            // An unknown key must not stop the known one from applying.
            values["NotASetting"] = 1f;
            Rewrite(JsonSerializer.Serialize(values), 5);
            // The modification time is set into the future and Poll gets a time far past any
            // earlier poll.
            Tuning.Poll(1e6);
            Assert.Equal(200f, SimConfig.MaxHp);

            // Truncated JSON: MaxHp must keep the last good value.
            Rewrite("{ \"MaxHp\": 3", 10);
            Tuning.Poll(2e6);
            Assert.Equal(200f, SimConfig.MaxHp);
        }
        finally
        {
            SimConfig.MaxHp = maxHp;
        }
    }

    private static void Rewrite(string text, int secondsAhead)
    {
        File.WriteAllText("tuning.json", text);
        File.SetLastWriteTimeUtc("tuning.json", DateTime.UtcNow.AddSeconds(secondsAhead));
    }
}
