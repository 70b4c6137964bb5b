/*
 * Loads the plugin and checks what its startup does: it reads the cfg, writes back missing
 * defaults, registers a stripped enemy setup built from game prefabs, and creates a hidden world.
 * A missing Floater prefab must give one logged error and no exception. Shared rules are checked
 * too: a failing action logs at most once per key every ten seconds, and debug output needs
 * verbose logging.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Dalek.Tests;

public sealed class LoadTests
{
    [Fact]
    public void Awake_ReadsTheCfgRegistersTheStrippedDalekAndMakesTheWorld()
    {
        using var host = new Host("[Spawning]\nTier = 2\nHealth = 450\nChance = 60\nMinLevel = 1\n\n[Model]\nScale = 2\n").Load();

        Assert.Equal(2, Plugin.Tier.Value);
        string cfg = File.ReadAllText(host.CfgFile);
        Assert.Contains("Health = 450", cfg);
        Assert.Contains("DespawnKey = None", cfg);          // the defaults it lacked are written back
        Assert.Contains("[Theme]", cfg);

        // Tier 2 registers exactly one setup, under difficulty 2.
        EnemySetup setup = Assert.Single(EnemyDirector.instance.enemiesDifficulty2);
        // Chance 60 becomes the rarity chance; MinLevel 1 turns on the levels-completed condition
        // with a minimum of 1.
        Assert.Equal(60f, setup.rarityPreset.chance);
        Assert.True(setup.levelsCompletedCondition);
        Assert.Equal(1, setup.levelsCompletedMin);
        GameObject template = Assert.Single(setup.spawnObjects);
        EnemyParent parent = template.GetComponent<EnemyParent>();
        Assert.Equal("Dalek", parent.enemyName);
        Assert.Equal(EnemyParent.Difficulty.Difficulty2, parent.difficulty);
        Transform enable = parent.EnableObject.transform;
        // The visuals, audio and floater are stripped from the template.
        Assert.Null(enable.Find("[VISUALS]"));
        Assert.Null(enable.Find("[AUDIO]"));
        Assert.Null(template.GetComponentInChildren<EnemyFloater>(true));
        Brain brain = template.GetComponentInChildren<Brain>(true);
        // The brain must be among the PhotonView's observed components.
        Assert.Contains(brain, brain.GetComponent<PhotonView>().ObservedComponents);
        Assert.Equal(450, brain.GetComponent<EnemyHealth>().health);

        // The Robe's type, grab force and mass; the capsule and points placed by Scale.
        Enemy robe = Resources.Load<GameObject>("Enemies/Enemy - Robe").GetComponentInChildren<Enemy>(true);
        Enemy enemy = brain.GetComponent<Enemy>();
        Assert.Equal(robe.Type, enemy.Type);
        Assert.Equal(robe.Rigidbody.grabForceNeeded, enemy.Rigidbody.grabForceNeeded);
        Assert.Equal(robe.Rigidbody.GetComponent<Rigidbody>().mass, enemy.Rigidbody.GetComponent<Rigidbody>().mass);
        CapsuleCollider column = enable.Find("Rigidbody/Collider").GetComponent<CapsuleCollider>();
        // At Scale 2 the collider is 3.5 m tall, 1.75 m per unit of scale, and the center sits
        // 2.24 m above the template.
        Assert.Equal(3.5f, column.height, 3);
        Assert.Equal(2.24f, enemy.CenterTransform.position.y - template.transform.position.y, 3);

        // The hidden world that loads the sounds.
        Assert.Equal("DalekWorld", UnityEngine.Object.FindObjectOfType<World>().name);
        Assert.DoesNotContain(host.Log, l => l.StartsWith("Error"));
    }

    [Fact]
    public void Awake_WithoutTheFloaterPrefab_LogsOneErrorAndDoesNotThrow()
    {
        using var host = new Host();
        // A null entry makes loading the Floater prefab give nothing.
        Resources.Add("Enemies/Enemy - Floater", null);
        host.Load();

        Assert.Single(host.Log, l => l.StartsWith("Error"));
        Assert.Contains("Mentalist prefab", host.Log.Single(l => l.StartsWith("Error")));
        // The error is logged, not thrown: the engine records none, and no difficulty-3 setup is
        // made.
        Assert.Empty(Engine.Errors);
        Assert.Empty(EnemyDirector.instance.enemiesDifficulty3);
    }
}

public sealed class RuleTests
{
    [Fact]
    public void SafeRun_LogsAFailingKeyOncePerTenSecondsAndSwallowsIt()
    {
        using var host = new Host().Load();
        void Fail() => throw new InvalidOperationException("boom");

        // The second "loop" failure falls inside the first one's ten seconds and is not logged,
        // while "other" has its own timer: 2 lines.
        Safe.Run("loop", Fail);
        Safe.Run("loop", Fail);
        Safe.Run("other", Fail);
        Assert.Equal(2, host.Log.Count(l => l.Contains("boom")));

        // After 10.5 s, advanced in 0.5 s steps, "loop" logs again, making 3.
        GameHost.Run(10.5f, 0.5f);
        Safe.Run("loop", Fail);
        Assert.Equal(3, host.Log.Count(l => l.Contains("boom")));
    }

    [Fact]
    public void Debug_WritesOnlyWithVerboseLogging()
    {
        using var host = new Host().Load();
        // Logged nothing while verbose logging is off; once it is on, the message is written with
        // the "Info: " prefix.
        Plugin.Debug("quiet");
        Plugin.Verbose.Value = true;
        Plugin.Debug("loud");

        Assert.DoesNotContain(host.Log, l => l.Contains("quiet"));
        Assert.Contains("Info: loud", host.Log);
    }
}
