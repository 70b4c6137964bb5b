using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Dalek.Tests;

// A shared game in this one process: GameHost.Multiplayer makes it shared, and PhotonNetwork.IsMasterClient
// says whether this machine hosts it. A client's copy of the Dalek is shown by turning the process into a
// client and spawning a second copy, which reads what the host's copy wrote.
public sealed class NetTests : IDisposable
{
    const string Cfg = "[Spawning]\nMinLevel = 1\n";   // no natural spawn: each Dalek here is spawned by the test
    static readonly PhotonMessageInfo FromHost = new() { Sender = new Player(1, true) };
    PlayerAvatar a = null!, b = null!;

    Brain Level(Vector3 at)
    {
        a = GameHost.AddPlayer("A", at, local: true);
        b = GameHost.AddPlayer("B", new Vector3(20f, 0f, 0f));
        GameHost.Generate(new Vector3(0f, 0f, -20f), Vector3.zero, new Vector3(10f, 0f, 0f));
        return Host.Spawn();
    }

    static LineRenderer Bolt(Body body) => body.Gun.transform.Find("Core").GetComponent<LineRenderer>();

    [Fact]
    public void SharedGame_HostsRpcsGoThroughTheView_ClientShowsTheHostsStream()
    {
        using var host = new Host(Cfg + "[Debug]\nVerboseLogging = true\n").Load();
        GameHost.Multiplayer = true;
        Brain dalek = Level(new Vector3(0f, 0f, 6f));
        GameHost.Run(0.1f);
        Body body = Host.BodyOf(dalek);
        PhotonView view = dalek.GetComponent<PhotonView>();
        view.RPC("SayRPC", RpcTarget.All, "combat", 1);
        Assert.True(body.Talking);
        view.RPC("BeamRPC", RpcTarget.All, Vector3.forward, 0.5f, 1f);
        Assert.True(body.Gun.Beaming);
        view.RPC("BeamStopRPC", RpcTarget.All);
        Assert.False(body.Gun.Beaming);
        Vector3 end = new(1f, 1f, 9f);
        view.RPC("ShotRPC", RpcTarget.All, end, true, Vector3.back);
        body.Gun.OnShock(b);                      // the Brain's own Send: B is found by his view id
        GameHost.Run(0.02f);
        Assert.True(Bolt(body).enabled);
        Assert.Equal(end, Bolt(body).GetPosition(11));
        Shock shock = Assert.Single(UnityEngine.Object.FindObjectsOfType<Shock>());
        Assert.True(Vector3.Distance(shock.transform.position, b.transform.position) < 1f);

        GameHost.Run(2f);
        Assert.Contains(host.Log, l => l.StartsWith($"Info: dalek #{body.Id}: spotted A"));   // the host thinks

        // What the host's copy wrote, read by a client's copy that does not think.
        var sent = new PhotonStream(true);
        view.SerializeView(sent, FromHost);
        PhotonNetwork.IsMasterClient = false;
        Brain mirror = Host.Spawn();
        mirror.GetComponent<PhotonView>().SerializeView(new PhotonStream(false, sent.ToArray()), FromHost);
        GameHost.Run(1f);
        Body shown = Host.BodyOf(mirror);
        Assert.Equal(new Vector3(0f, 1.5f, 6f), shown.LookAt);   // A's eyes
        Assert.True(shown.Locked);
        Assert.True(shown.Gun.Busy);
        Assert.Equal(body.Gun.Aim, shown.Gun.Aim);
        Assert.False(mirror.enemy.NavMeshAgent.HasPath);
        Assert.DoesNotContain(host.Log, l => l.Contains($"dalek #{shown.Id}"));
    }

    [Fact]
    public void Send_AloneCallsTheRpcItself_SharedRefusesAClientsRpcs()
    {
        using var host = new Host(Cfg).Load();
        Brain dalek = Level(new Vector3(0f, 0f, -15f));
        Body body = Host.BodyOf(dalek);
        PhotonView view = dalek.GetComponent<PhotonView>();
        GameHost.Run(0.02f);

        // Alone there is no view to find and no host to ask: the shock lands on the local player.
        PhotonNetwork.IsMasterClient = false;
        body.Gun.OnShock(b);
        GameHost.Run(0.02f);
        Shock shock = Assert.Single(UnityEngine.Object.FindObjectsOfType<Shock>());
        Assert.True(Vector3.Distance(shock.transform.position, a.transform.position) < 1f);

        // Shared, this client's RPCs reach the Dalek and are refused.
        GameHost.Multiplayer = true;
        body.Gun.OnShock(b);
        view.RPC("SayRPC", RpcTarget.All, "combat", 1);
        view.RPC("BeamRPC", RpcTarget.All, Vector3.forward, 0.5f, 1f);
        view.RPC("ShotRPC", RpcTarget.All, Vector3.forward, true, Vector3.back);
        GameHost.Run(0.02f);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Shock>());
        Assert.False(body.Talking);
        Assert.False(body.Gun.Beaming);
        Assert.False(Bolt(body).enabled);
    }

    [Fact]
    public void Stream_IsReadInTheOrderItIsWritten_AndOnlyFromTheHost()
    {
        using var host = new Host(Cfg).Load();
        GameHost.Multiplayer = true;
        PhotonNetwork.IsMasterClient = false;
        Brain dalek = Level(new Vector3(0f, 0f, -15f));
        Body body = Host.BodyOf(dalek);
        PhotonView view = dalek.GetComponent<PhotonView>();
        object[] update = [true, new Vector3(1f, 2f, 3f), false, true, new Vector3(4f, 5f, 6f)];

        view.SerializeView(new PhotonStream(false, update), FromHost);
        GameHost.Run(0.02f);
        Assert.Equal(new Vector3(1f, 2f, 3f), body.LookAt);
        var back = new PhotonStream(true);
        view.SerializeView(back, FromHost);
        Assert.Equal(update, back.ToArray());

        object[] forged = [false, Vector3.zero, true, false, Vector3.zero];
        view.SerializeView(new PhotonStream(false, forged), new PhotonMessageInfo { Sender = new Player(2, false) });
        GameHost.Run(0.02f);
        Assert.Equal(new Vector3(1f, 2f, 3f), body.LookAt);
        Assert.False(body.Locked);
        Assert.True(body.Gun.Busy);
    }

    public void Dispose()
    {
        GameHost.Multiplayer = false;
        PhotonNetwork.IsMasterClient = true;
    }
}
