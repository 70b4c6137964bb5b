using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Dalek.Tests;

/// <summary>Spotting, bursts, beams and shocks, and the rules beneath them.</summary>
public sealed class CombatTests
{
    // MinLevel 99 keeps the director from spawning a second Dalek beside the one a test spawns.
    const string Base = "[Debug]\nVerboseLogging = true\n[Spawning]\nMinLevel = 99\n";

    /// <summary>The plug-in loaded, the local player Ann at a spot, a level, and a Dalek at the origin facing +z.</summary>
    static Host Fight(string cfg, Vector3 at, out PlayerAvatar ann, out Brain brain)
    {
        var host = new Host(Base + cfg).Load();
        ann = GameHost.AddPlayer("Ann", at, local: true);
        GameHost.Generate(new Vector3(0f, 0f, -30f));
        brain = Host.Spawn();
        return host;
    }

    /// <summary>Runs frames for a time, noting when the player's health changes.</summary>
    static List<(float at, int health)> Watch(PlayerAvatar player, float seconds)
    {
        var changes = new List<(float, int)>();
        for (int health = player.playerHealth.health, frames = (int)(seconds / 0.02f); frames > 0; frames--)
        {
            Engine.Step(0.02f);
            if (player.playerHealth.health != health) changes.Add((Time.time, health = player.playerHealth.health));
        }
        return changes;
    }

    [Fact]
    public void AStandingPlayerInView_IsSpottedAndLockedOn()
    {
        using var host = Fight("", new Vector3(0f, 0f, 6f), out _, out Brain brain);
        GameHost.Run(0.9f);
        Assert.DoesNotContain(host.Log, l => l.Contains("spotted"));   // not before the 5th look
        GameHost.Run(0.5f);

        Assert.Single(host.Log, l => l.EndsWith(": spotted Ann, 6 m"));
        Assert.True(Host.BodyOf(brain).Locked);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void ABurstHurtsByDamagePerShotPerBolt_AndADownedPlayerIsLetGo()
    {
        using var host = Fight("[Beam]\nChance = 0\n[Gun]\nDamagePerShot = 15\nShotsPerBurst = 3\nShotInterval = 0.3\nBurstCooldown = 2\n", new Vector3(1f, 0f, 6f), out PlayerAvatar ann, out Brain brain);
        var changes = Watch(ann, 15f);

        // Three bolts a burst, ShotInterval apart, BurstCooldown between bursts, until she is down.
        Assert.Equal([85, 70, 55, 40, 25, 10, 0], changes.Select(c => c.health));
        float[] gaps = [.. changes.Skip(1).Select((c, i) => c.at - changes[i].at)];
        foreach (int i in new[] { 0, 1, 3, 4 }) Assert.InRange(gaps[i], 0.28f, 0.34f);
        Assert.True(gaps[2] >= 2f && gaps[5] >= 2f);
        Assert.Equal(-70f, PostProcessing.Instance.saturation);   // a bolt that met her tinted her screen

        Assert.True(ann.isDisabled);
        Assert.Contains(host.Log, l => l.EndsWith(": Ann is down"));
        Assert.False(Host.BodyOf(brain).Locked);
        Assert.False(Host.BodyOf(brain).Gun.Busy);
    }

    [Fact]
    public void ABeamHurtsOnce_KnocksThePlayerOverAndShocksForShockSeconds()
    {
        using var host = Fight("[Beam]\nChance = 1\nShockSeconds = 1\n[Gun]\nBurstCooldown = 30\n", new Vector3(0f, 0f, 5f), out PlayerAvatar ann, out Brain brain);
        // A stun during the first charge cuts it off, and the muzzle flash and its lamp with it.
        Gun gun = Host.BodyOf(brain).Gun;
        for (int frames = 0; frames < 300 && !gun.Beaming; frames++) Engine.Step(0.02f);
        GameHost.Run(0.2f);
        brain.GetComponent<Enemy>().Stun(1f);
        GameHost.Run(0.5f);
        Assert.False(gun.transform.Find("Muzzle").gameObject.activeSelf);
        Assert.False(gun.transform.Find("MuzzleLight").GetComponent<Light>().enabled);

        (float at, int health) hit = default;
        for (int frames = 0; frames < 300 && hit.health == 0; frames++)
        {
            Engine.Step(0.02f);
            if (ann.playerHealth.health < 100) hit = (Time.time, ann.playerHealth.health);
        }

        Assert.Equal(50, hit.health);
        Assert.Contains(host.Log, l => l.EndsWith(": beam at Ann"));
        Assert.True(ann.isTumbling);
        Assert.True(ann.tumble.GetComponent<Rigidbody>().velocity.z > 5f);   // thrown along the beam
        Assert.NotNull(Object.FindObjectOfType<Shock>());

        Assert.Empty(Watch(ann, 0.9f));   // hurt once for the whole beam
        Assert.True(ann.isTumbling);
        Assert.Empty(Watch(ann, 2f));
        Assert.False(ann.isTumbling);
        Assert.Null(Object.FindObjectOfType<Shock>());
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void Sight_StanceConesAndTicks_CloseRange_HeldObjects_Walls()
    {
        using var host = new Host().Load();
        PlayerAvatar Player(string name, float x, float z) => GameHost.AddPlayer(name, new Vector3(x, 0f, z));
        Player("stand", 0f, 10f);
        Player("crouch", 6f, 8f).isCrouching = true;               // 37° off: inside the crouch cone
        Player("crawl", -3f, 12f).isCrawling = true;               // 14° off: inside the crawl cone
        Player("wide", 9f, 6f).isCrouching = true;                 // 56° off: outside the crouch cone
        Player("close", -2f, -2f);                                 // behind, but within 3.5 m
        Player("far", 10f, 16f);                                   // beyond VisionRange
        Player("walled", -8f, 8f);
        new GameObject("Wall").AddComponent<BoxCollider>().transform.position = new Vector3(-4f, 1.5f, 4f);
        new GameObject("Wall").AddComponent<BoxCollider>().transform.position = new Vector3(0f, 1.5f, -1.5f);
        void Holds(PlayerAvatar p, float x)
        {
            PhysGrabber hands = p.gameObject.AddComponent<PhysGrabber>();
            hands.playerAvatar = p;
            GameHost.AddProp(new Vector3(x, 1.5f, 5f)).playerGrabbing.Add(hands);
        }
        Holds(Player("holder", 0f, -25f), 2f);                      // behind walls and far, holding a prop in view
        Holds(Player("near", 0f, -3f), -2f);                        // the same within 3.5 m: close needs a clear view

        var sight = new Sight(new GameObject("Self").transform);
        var noticed = new Dictionary<string, int>();
        for (int tick = 1; tick <= 25; tick++)
        {
            Engine.Step(0.25f);
            foreach (PlayerAvatar p in sight.Look(new Vector3(0f, 1.5f, 0f), Vector3.forward)) noticed.TryAdd(p.playerName, tick);
        }

        Assert.Equal(new Dictionary<string, int> { ["stand"] = 5, ["crouch"] = 11, ["crawl"] = 21, ["close"] = 1, ["holder"] = 5, ["near"] = 5 }, noticed);
    }

    [Fact]
    public void Shots_StopAtWalls_HurtOtherMonstersAndProps_NeverHimself_AndABeamWithoutShockOnlyHurts()
    {
        using var host = Fight("[Gun]\nEnemyDamagePerShot = 7\n[Beam]\nShockSeconds = 0\n", new Vector3(0f, 0f, -6f), out PlayerAvatar ann, out Brain brain);
        Gun gun = Host.BodyOf(brain).Gun;
        PlayerAvatar bo = GameHost.AddPlayer("Bo", new Vector3(0f, 0f, 9f));
        Collider wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0f, 1.5f, 5f);
        wall.transform.localScale = new Vector3(3f, 3f, 0.2f);
        PhysGrabObject prop = GameHost.AddProp(new Vector3(-4f, 1f, 4f));
        var robe = Object.Instantiate(Resources.Load<GameObject>("Enemies/Enemy - Robe"), new Vector3(5f, 0f, 5f), Quaternion.identity).GetComponent<EnemyParent>();
        robe.Spawn();
        EnemyHealth his = brain.GetComponent<EnemyHealth>();
        int hisHealth = his.healthCurrent, robeHealth = robe.Enemy.Health.healthCurrent;

        Collider Shoot(Vector3 at)
        {
            gun.Trace(at, out Vector3 end, out _, out Collider struck);
            gun.Damage(struck, end);
            return struck;
        }
        Assert.Same(wall, Shoot(Brain.Chest(bo)));
        Assert.Equal(100, bo.playerHealth.health);
        Assert.Equal("Collider", Shoot(robe.Enemy.Rigidbody.transform.position).name);
        Assert.Equal(robeHealth - 7, robe.Enemy.Health.healthCurrent);
        Assert.Same(prop.gameObject, Shoot(prop.transform.position).gameObject);
        Assert.Equal(1, prop.impactDetector.breaks);
        gun.Damage(brain.transform.parent.Find("Rigidbody/Collider").GetComponent<Collider>(), Vector3.zero);
        Assert.Equal(hisHealth, his.healthCurrent);

        // A beam through his own back to Ann, who is out of his sight: hurt once, not knocked over.
        gun.Beam(Brain.Chest(ann) - Host.BodyOf(brain).GunTip, 0.05f, 0.5f);
        GameHost.Run(1f);
        Assert.Equal(50, ann.playerHealth.health);
        Assert.False(ann.isTumbling);
        Assert.Null(Object.FindObjectOfType<Shock>());
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void Chest_AimsLowerByStance_AndAtTheTumbleWhenTumbling()
    {
        using var host = new Host();
        PlayerAvatar p = GameHost.AddPlayer("P", new Vector3(3f, 0f, 0f));
        Assert.Equal(1.1f, Brain.Chest(p).y, 3);
        p.isCrouching = true;
        Assert.Equal(0.6f, Brain.Chest(p).y, 3);
        p.isCrawling = true;
        Assert.Equal(0.3f, Brain.Chest(p).y, 3);
        p.isTumbling = true;
        p.tumble.transform.position = new Vector3(4f, 0.2f, 1f);
        Assert.Equal(new Vector3(4f, 0.2f, 1f), Brain.Chest(p));
    }
}
