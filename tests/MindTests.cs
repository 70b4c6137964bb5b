/*
 * Drives the enemy through scripted scenes on a freshly started level and checks what he does:
 * hearing a noise, losing a spotted player, being ordered out, being stunned and dying. Each test
 * opens its own host with a using declaration, so the host is disposed when the test ends. Time
 * only moves through GameHost.Run. Results are read from the host's log lines, the nav agent's
 * destination and override speed, the body's lock and his position.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Dalek.Tests;

/// <summary>What he does about a noise, a lost target, an order to leave, a stun and his death.</summary>
public sealed class MindTests
{
    // A spot on the floor this far from him, toward the middle of the level.
    static Vector3 Off(float metres)
    {
        // Unity's normalized gives a zero vector for a near-zero length, so if he stood on (22, 0,
        // 12) itself, Off would return his own spot for any distance.
        Vector3 at = Levels.Enemy.transform.position;
        return at + (new Vector3(22f, 0f, 12f) - at).normalized * metres;
    }

    [Fact]
    public void ANoiseSendsHimThere_AndItIsForgottenOnArrival()
    {
        using var host = Levels.Start();
        var ears = Levels.Enemy.GetComponent<EnemyStateInvestigate>();
        EnemyNavMeshAgent agent = Levels.Enemy.NavMeshAgent;
        Vector3 noise = Off(6f);
        ears.Hear(noise);
        GameHost.Run(0.1f);
        Assert.Single(host.Log, l => l.EndsWith(": heard something 6 m away"));
        Assert.Equal(1.4f * 0.85f, agent.OverrideSpeed, 3);

        // Steps 0.02 s frames for at most 10 s and stops as soon as the destination moves off the
        // noise, which is the sign that he arrived and dropped it.
        for (int frames = 0; frames < 500 && Vector3.Distance(agent.Destination, noise) < 0.01f; frames++) GameHost.Run(0.02f);
        // He halts 1.8 to 2 m short of the noise, measured flat.
        Assert.InRange(Levels.Flat(agent.transform.position, noise), 1.8f, 2f);
        // Hearing the same spot again is logged a second time, so the first noise was cleared and
        // not merely matched as a duplicate.
        ears.Hear(noise);
        GameHost.Run(0.02f);
        Assert.Equal(2, host.Log.Count(l => l.Contains(": heard something")));
    }

    [Fact]
    public void OutOfSightHeGoesWhereHeLastSawThem_AndGivesUpAfterSearchSeconds()
    {
        using var host = Levels.Start(idle: 2f);
        Plugin.SearchSeconds.Value = 5f;
        PlayerAvatar friend = GameHost.AddPlayer("Friend", Off(3f));
        Vector3 seen = friend.transform.position;
        // Half a second is enough to spot a player 3 m away.
        GameHost.Run(0.5f);
        Assert.Single(host.Log, l => l.Contains(": spotted Friend"));
        Levels.Enemy.GetComponent<EnemyStateInvestigate>().Hear(Off(10f));    // not while he is engaging
        Body body = Levels.Dalek.GetComponentInChildren<Body>();

        friend.transform.position = new Vector3(200f, 0f, 200f);
        // After 4 s he has reached the last sighting and is still locked. By 5.5 s the 5 s search
        // has run out and the lock is gone, with no "gave up" line.
        GameHost.Run(4f);
        Assert.Equal(1, host.Lines(": lost Friend; going to where he last saw them"));
        Assert.True(Levels.Flat(Levels.Enemy.transform.position, seen) < 1.5f);
        Assert.True(body.Locked);
        GameHost.Run(1.5f);
        Assert.False(body.Locked);
        Assert.DoesNotContain(host.Log, l => l.Contains("gave up") || l.Contains("heard"));
    }

    [Fact]
    public void OrderedOutHeLeavesAtFullSpeed_AndHurtHeTurnsBack()
    {
        using var host = Levels.Start();
        Enemy enemy = Levels.Enemy;
        enemy.EnemyTeleported(new Vector3(15f, 0f, 0f));
        enemy.ForceLeave();
        GameHost.Run(1f);
        Assert.Equal(1, host.Lines(": leaving"));
        Assert.Equal(EnemyState.Leave, enemy.CurrentState);
        // From 15 m out, the leave destination lands 30 to 50 m from the player.
        Assert.InRange(Vector3.Distance(enemy.NavMeshAgent.Destination, Levels.You), 30f, 50f);
        Assert.Equal(1.4f, enemy.NavMeshAgent.OverrideSpeed, 3);

        // Damage while leaving puts him back to patrol speed (0.67 × 1.4) without a second
        // "leaving" line.
        enemy.Health.Hurt(10, Vector3.forward);
        GameHost.Run(0.1f);
        Assert.Equal(1.4f * 0.67f, enemy.NavMeshAgent.OverrideSpeed, 3);     // back on patrol
        Assert.Equal(1, host.Lines(": leaving"));
    }

    [Fact]
    public void AStunStopsHimWhereHeIs_SaysStunnedOnce_ThenHeGoesOn()
    {
        using var host = Levels.Start();
        Transform him = Levels.Enemy.transform;
        GameHost.Run(1f);
        // He walks for 1 s first, so any later stillness is the stun. The stun is 3 s long: he
        // stays within 1 mm through 2.6 s, moves over 0.5 m by 4.6 s, and logs "stunned" once
        // across all those frames.
        Levels.Enemy.Stun(3f);
        GameHost.Run(0.1f);
        Vector3 stopped = him.position;
        GameHost.Run(2.5f);
        Assert.True(Vector3.Distance(stopped, him.position) < 0.001f);
        GameHost.Run(2f);
        Assert.True(Vector3.Distance(stopped, him.position) > 0.5f);
        Assert.Equal(1, host.Lines(": stunned"));
    }

    [Fact]
    public void AtZeroHealthHeDies_WithParticlesAndShake_AndOnlyTheHostDespawnsHim()
    {
        using var host = Levels.Start();
        EnemyParent dalek = Levels.Dalek;
        EnemyHealth health = dalek.Enemy.Health;
        ParticleSystem smoke = dalek.transform.Find("Particles").GetComponentInChildren<ParticleSystem>(true);

        // As a non-master client in multiplayer, lethal damage plays the smoke but leaves him
        // spawned.
        GameHost.Multiplayer = true;
        Photon.Pun.PhotonNetwork.IsMasterClient = false;
        health.Hurt(health.health, Vector3.forward);
        Assert.True(smoke.isPlaying);
        Assert.True(dalek.Spawned);

        GameHost.Multiplayer = false;
        dalek.Despawn();
        dalek.Spawn();
        // The smoke is stopped so the next checks see a fresh start, and one point short of lethal
        // must not start it.
        smoke.Stop();
        health.Hurt(health.health - 1, Vector3.forward);
        Assert.False(smoke.isPlaying);
        health.Hurt(1, Vector3.forward);
        Assert.True(smoke.isPlaying);
        Assert.Equal(1, host.Lines(": destroyed"));
        Assert.False(dalek.Spawned);
        Assert.Equal(3f, GameDirector.instance.CameraShake.strength);
        Assert.True(GameDirector.instance.CameraImpact.until > Time.time);
    }
}
