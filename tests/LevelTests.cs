/*
 * Runs the plugin in generated levels: spawning on its own and after a despawn, the debug spawn
 * and despawn keys and who may use them, the level and run gates, patrol speed and destinations,
 * and the floor-snapping path helper. Levels.Start loads a Host with verbose logging and a short
 * vision range, adds you as the local player, generates the rooms and runs a tenth of a second, so
 * each test starts with any natural spawn already done; the log lines it counts are what most
 * assertions read.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Dalek.Tests;

/// <summary>The plug-in loaded in a generated level: rooms 15 m apart, the first the truck, you standing by it.</summary>
internal static class Levels
{
    /// <summary>
    /// Two metres from the truck room at the origin.
    /// </summary>
    internal static readonly Vector3 You = new(2f, 0f, 0f);
    static readonly Vector3[] Rooms = [new(0f, 0f, 0f), new(15f, 0f, 0f), new(30f, 0f, 0f), new(45f, 0f, 0f),
        new(15f, 0f, 15f), new(30f, 0f, 15f), new(45f, 0f, 15f), new(45f, 0f, 30f)];

    // VisionRange 5 keeps you, 13 m or more from his rooms, out of his sight.
    internal static Host Start(string cfg = "", float idle = 0f, params Vector3[] points)
    {
        // The cfg text goes between a [Debug] and a [Hunting] section, so keys given without their
        // own header fall under [Debug]; DespawnKey = F7 is passed that way.
        var host = new Host("[Debug]\nVerboseLogging = true\n" + cfg + "\n[Hunting]\nVisionRange = 5\n").Load();
        // The pause he stands still for after spawning before he moves.
        EnemyDirector.instance.spawnIdlePause = idle;
        GameHost.AddPlayer("You", You, local: true);
        // Points given replace the default rooms, as Patrol_LeavesTheTruckPointsOut does with only
        // two.
        GameHost.Generate(points.Length > 0 ? points : Rooms);
        GameHost.Run(0.1f);
        return host;
    }

    /// <summary>
    /// Single throws unless exactly one enemy shell exists.
    /// </summary>
    internal static EnemyParent Dalek => Shell.All().Single();
    internal static Enemy Enemy => Dalek.Enemy;
    internal static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new(a.x, 0f, a.z), new(b.x, 0f, b.z));
    /// <summary>
    /// Matches line endings, so ": spawned naturally" does not count the line ending in "(back
    /// again, #2 this level)".
    /// </summary>
    internal static int Lines(this Host host, string end) => host.Log.Count(l => l.EndsWith(end));

    internal static void Press(Key key)
    {
        Keyboard.current.Press(key);
        // One 20 ms frame lets the press be seen before the test checks its effect.
        GameHost.Run(0.02f);
    }
}

public sealed class LevelTests
{
    [Fact]
    public void AGeneratedLevelSpawnsHimNaturally_AndHeComesBackAfterADespawn()
    {
        // A 5 s idle pause keeps him at his spawn point while it is checked.
        using var host = Levels.Start(idle: 5f);
        Assert.Equal(1, host.Lines(": spawned naturally"));
        Vector3 at = Levels.Enemy.transform.position;
        Assert.Contains(SemiFunc.LevelPointsGetAll(), p => !p.Truck && Vector3.Distance(p.transform.position, at) < 0.01f);

        EnemyDirector.instance.despawnedTime = 5f;
        Levels.Enemy.CurrentState = EnemyState.Despawn;       // the game puts him to bed
        // 4.5 s of the 5 s despawned time is not yet enough; one more second brings him back.
        GameHost.Run(4.5f);
        Assert.False(Levels.Dalek.Spawned);
        GameHost.Run(1f);
        Assert.True(Levels.Dalek.Spawned);
        Assert.Equal(1, host.Lines(": spawned naturally (back again, #2 this level)"));
    }

    [Fact]
    public void SpawnKey_BringsHimSpawnMinToMaxWalkFromYou_OnlyForTheHostAndNotWithNone()
    {
        using var host = Levels.Start("[Spawning]\nMinRuns = 1\n");    // no natural spawn
        Levels.Press(Key.F9);                                         // the key is None
        Plugin.SpawnKey.Value = Key.F9;
        // Even with a key bound, a multiplayer client that is not the master is refused.
        GameHost.Multiplayer = true;
        Photon.Pun.PhotonNetwork.IsMasterClient = false;
        Levels.Press(Key.F9);                                         // not the host
        Assert.Empty(Shell.All());
        // Neither refused press leaves any debug line.
        Assert.DoesNotContain(host.Log, l => l.Contains("debug"));

        Photon.Pun.PhotonNetwork.IsMasterClient = true;
        Levels.Press(Key.F9);
        Assert.Single(host.Log, l => l.StartsWith("Info: debug: spawned at"));
        Assert.Equal(1, host.Lines(": spawned by the debug key"));
        Transform him = Levels.Enemy.transform;
        // 15 to 35 m of walking along the path from you; a dot product above 0.99 means he faces
        // you within about 8°.
        Assert.InRange(Nav.Length(Nav.Path(Levels.You, him.position)), 15f, 35f);
        Assert.True(Vector3.Dot(him.forward, (Levels.You - him.position).normalized) > 0.99f);

        // Despawned, the one he has is spawned again and brought there.
        Levels.Dalek.Despawn();
        Levels.Press(Key.F9);
        Assert.Single(host.Log, l => l.StartsWith("Info: debug: moved to"));
        Assert.Equal(1, host.Lines(": spawned by the debug key (back again, #2 this level)"));
        Assert.InRange(Nav.Length(Nav.Path(Levels.You, him.position)), 15f, 35f);
        // Still one shell, so the second press reused him instead of spawning another.
        Assert.Single(Shell.All());
    }

    [Fact]
    public void DespawnKey_SendsHimAway_AndHeComesBackLater()
    {
        using var host = Levels.Start("DespawnKey = F7\n");
        EnemyDirector.instance.despawnedTime = 3f;
        Levels.Press(Key.F7);
        Assert.Contains("Info: debug: despawned", host.Log);
        Assert.False(Levels.Dalek.Spawned);
        // Back after the 3 s despawned time, given half a second to spare.
        GameHost.Run(3.5f);
        Assert.True(Levels.Dalek.Spawned);
    }

    [Fact]
    public void Patrol_PausesThenWandersAtTwoThirdsSpeed_AndDriftsTowardYourArea()
    {
        using var host = Levels.Start(idle: 3f);
        EnemyNavMeshAgent agent = Levels.Enemy.NavMeshAgent;
        Vector3 at = agent.transform.position;
        // 0.1 + 2.5 s is still inside the 3 s pause, so he has not moved; by 5.1 s he has walked
        // over a metre.
        GameHost.Run(2.5f);
        Assert.True(Vector3.Distance(at, agent.transform.position) < 0.01f);     // the spawn idle pause
        GameHost.Run(2.5f);
        Assert.True(Vector3.Distance(at, agent.transform.position) > 1f);
        // 1.4 × 0.67 ≈ 0.938, checked to three decimals.
        Assert.Equal(1.4f * 0.67f, agent.OverrideSpeed, 3);
        Assert.Contains(SemiFunc.LevelPointsGetAll(), p => !p.Truck && Vector3.Distance(p.transform.position, agent.Destination) < 0.01f);

        // Waits up to 4000 frames of 20 ms, 80 s, for the drift to be logged.
        for (int frames = 0; frames < 4000 && host.Lines(": drifting toward You's area") == 0; frames++) GameHost.Run(0.02f);
        Assert.Equal(1, host.Lines(": drifting toward You's area"));      // to one of the four points nearest you
        Assert.Contains(SemiFunc.LevelPointsGetAll().Where(p => !p.Truck).OrderBy(p => Vector3.Distance(p.transform.position, Levels.You)).Take(4),
            p => Vector3.Distance(p.transform.position, agent.Destination) < 0.01f);
        GameHost.Run(2.5f);                                                 // the first beep comes 4-10 s after he spawns
        Assert.Contains(Levels.Dalek.GetComponentsInChildren<AudioSource>(), s => s.clip && s.clip.name.StartsWith("Dalek idle"));
    }

    [Fact]
    public void NaturalSpawn_KeepsToHisLevelAndRunGates()
    {
        // Each row gives a gate, the levels completed, the runs played and whether he should
        // spawn: MinLevel 2 blocks at one level and passes at two, and MinRuns 1 blocks even after
        // three levels until one run has been played.
        foreach (var (gate, levels, runs, spawns) in new[] { ("MinLevel = 2", 1, 0, false), ("MinLevel = 2", 2, 0, true), ("MinRuns = 1", 3, 0, false), ("MinRuns = 1", 0, 1, true) })
        {
            using var host = new Host($"[Spawning]\n{gate}\n").Load();
            (GameHost.LevelsCompleted, GameHost.RunsPlayed) = (levels, runs);
            // Two points 20 m apart, the first being the truck's.
            GameHost.Generate(Vector3.zero, new Vector3(20f, 0f, 0f));
            GameHost.Run(0.1f);
            Assert.Equal(spawns, Shell.All().Any());
        }
    }

    [Fact]
    public void Patrol_LeavesTheTruckPointsOut()
    {
        using var host = Levels.Start("", 0f, Vector3.zero, new Vector3(10f, 0f, 0f));
        EnemyNavMeshAgent agent = Levels.Enemy.NavMeshAgent;
        for (int frames = 0; frames < 100; frames++)
        {
            GameHost.Run(0.02f);
            // Checked every frame, the destination stays on the non-truck point at x = 10.
            Assert.Equal(10f, agent.Destination.x, 3);
        }
    }

    [Fact]
    public void NavPath_SnapsBothEndsOntoTheFloor_AndLengthAddsTheLegs()
    {
        using var host = Levels.Start();
        Vector3[] path = Nav.Path(new Vector3(0f, 1.5f, 0f), new Vector3(30f, 2.5f, 40f));
        // Both ends snap to the floor at y 0, and the 30 by 40 offset makes a 50 m leg.
        Assert.Equal(new[] { 0f, 0f }, path.Select(c => c.y));
        Assert.Equal(50f, Nav.Length(path), 3);
        Assert.Null(Nav.Path(new Vector3(0f, 2.5f, 0f), Vector3.one));          // the start more than 2 m off
        Assert.Null(Nav.Path(Vector3.zero, new Vector3(1f, 3.5f, 1f)));         // the goal more than 3 m off
        // No path has infinite length, and a single point has none.
        Assert.Equal(float.PositiveInfinity, Nav.Length(null));
        Assert.Equal(0f, Nav.Length([Vector3.one]));
    }
}
