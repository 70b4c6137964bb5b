/*
 * Checks the body that Body.Create builds on a bare transform: the model's parts are in place, the
 * top turns to the gun's aim while the gun is busy and to LookAt otherwise, and the eye light and
 * hum respond to locking on and to speed. Each test first loads a Host, then advances simulated
 * time with GameHost.Run or Engine.Step.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Dalek.Tests;

public sealed class BodyTests
{
    // A body from the embedded model on a bare physics body, with no Brain to drive it.
    static Body Build()
    {
        Transform rigidbody = new GameObject("Rigidbody").transform;
        return Body.Create(rigidbody, rigidbody, 0f);
    }

    /// <summary>
    /// A 2° tolerance, so a turn that is still settling after the run still counts as facing.
    /// </summary>
    static bool Facing(Vector3 forward, Vector3 way) => Vector3.Angle(forward, way) < 2f;

    [Fact]
    public void Create_BuildsTheModel_AndTurnsTheTopToTheBusyGunsAim()
    {
        using var host = new Host().Load();
        Body body = Build();
        Transform top = body.transform.Find("Model/top");
        foreach (string path in new[] { "dome/eye/eye_tip/EyeLight", "dome/DomeLight", "dome/light_l", "dome/light_r", "gun/gun_tip" })
            Assert.NotNull(top.Find(path));
        Assert.InRange(body.Eyes.y, 1.4f, 1.75f);          // a figure 1.75 m tall
        Assert.Equal(top.Find("gun/gun_tip").position, body.GunTip);

        // LookAt lies along −x and Aim along +x, so the final facing shows which one won; with
        // Busy set it must be the aim.
        body.LookAt = new Vector3(-10f, 1.5f, 0f);
        body.Gun.Aim = new Vector3(10f, 1.5f, 0f);
        body.Gun.Busy = true;
        GameHost.Run(2f);
        Assert.True(Facing(top.forward, Vector3.right));
        Assert.True(Facing(body.LookForward, Vector3.right));
    }

    [Fact]
    public void Animate_LooksAtThePointWhileTheGunIsIdle_ReddensTheEyeWhenLocked_AndHumsBySpeed()
    {
        using var host = new Host().Load();
        Body body = Build();
        Light eye = body.GetComponentsInChildren<Light>().Single(l => l.name == "EyeLight");
        AudioSource hum = body.GetComponents<AudioSource>().First(s => s.loop && s.spatialBlend == 1f);
        body.LookAt = new Vector3(-10f, 1.5f, 0f);
        body.Gun.Aim = new Vector3(10f, 1.5f, 0f);
        GameHost.Run(2f);
        Assert.True(Facing(body.TopForward, Vector3.left));
        Assert.True(eye.color.b > eye.color.r);
        // At rest and unlocked, the hum plays at 0.45 of a 0.35 volume, at pitch 0.94.
        Assert.Equal((0.35f * 0.45f, 0.94f), (hum.volume, hum.pitch));

        body.Locked = true;
        for (int i = 0; i < 100; i++)                        // gliding at 2 m/s
        {
            // 0.04 m per 0.02 s step gives the 2 m/s; the body moves with its parent.
            body.transform.parent.position += new Vector3(0f, 0f, 0.04f);
            Engine.Step(0.02f);
        }
        Assert.True(eye.color.r > eye.color.b);
        Assert.True(hum.isPlaying);
        // Locked and moving, the volume rises to the full 0.35 and the pitch to 1.04, 0.1 above
        // the resting 0.94; both are checked to two decimals.
        Assert.Equal(0.35f, hum.volume, 2);
        Assert.Equal(1.04f, hum.pitch, 2);
    }
}
