/*
 * Plays an electric shock on one player on whichever machine calls Start, as a standalone object
 * that follows them. Start builds its arcs, light and sound, and Update then runs Step each frame
 * through Safe.Run. Step counts the time down, moves to the player, re-rolls the arcs and flickers
 * the glow and crackle. It also zaps the gun when the player is the local one, and on the host
 * jolts their ragdoll. Finish ends a host-driven tumble and destroys the object.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace Dalek;

/// <summary>
/// An electric shock on a player: flickering arcs, a blue glow and crackling around them, random
/// jolts to their ragdoll from the host, and now and then a gun zap on the shocked player's own machine.
/// </summary>
internal sealed class Shock : MonoBehaviour
{
    private const int Arcs = 4;
    private const int Points = 7;
    private PlayerAvatar? player;
    private float left;
    private float total;
    private float rearc;
    /// <summary>
    /// The rearc, jolt and crackle countdowns start at zero, so the first Step draws arcs, crackles
    /// and jolts at once.
    /// </summary>
    private float jolt;
    private float crackle;
    private LineRenderer[]? arcs;
    private Light? glow;
    private AudioSource? sound;

    /// <summary>Starts a shock on a player for a number of seconds.</summary>
    internal static void Start(PlayerAvatar player, float seconds)
    {
        // A missing player or a zero or negative duration starts nothing.
        if (!player || seconds <= 0f)
        {
            return;
        }
        Fx.Init();
        GameObject host = new("Dalek shock");
        Shock shock = host.AddComponent<Shock>();
        shock.player = player;
        shock.left = shock.total = seconds;
        shock.arcs = new LineRenderer[Arcs];
        // All arcs share one material, created after Fx.Init has run.
        Material beam = Fx.Additive(Fx.BeamTexture, 1f);
        for (int i = 0; i < Arcs; i++)
        {
            GameObject line = new("Arc");
            line.transform.SetParent(host.transform, false);
            LineRenderer arc = line.AddComponent<LineRenderer>();
            // World-space points let each arc be drawn straight around the player's centre, so
            // they don't also move with the host's transform.
            arc.useWorldSpace = true;
            arc.positionCount = Points;
            arc.material = beam;
            arc.alignment = LineAlignment.View;
            arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            arc.receiveShadows = false;
            arc.widthMultiplier = 0.035f;
            shock.arcs[i] = arc;
        }
        shock.glow = host.AddComponent<Light>();
        shock.glow.type = LightType.Point;
        shock.glow.color = new Color(0.35f, 0.6f, 1f);
        shock.glow.range = 3f;
        shock.glow.shadows = LightShadows.None;
        shock.sound = Sfx.Source(host, 20f);
        // A minDistance of 3 replaces the 4 that Sfx.Source sets.
        shock.sound.minDistance = 3f;
    }

    /// <summary>Chest level for a standing player, middle of the tumble pivot for anyone on the floor.</summary>
    private Vector3 Centre()
    {
        // The tumble position is used only while the player is tumbling and the tumble object
        // exists; otherwise the centre is 0.8 above the player's position.
        if (player!.isTumbling && player.tumble)
        {
            return player.tumble.transform.position;
        }
        return player.transform.position + Vector3.up * 0.8f;
    }

    private void Update() => Safe.Run("shock", Step);

    private void Step()
    {
        float dt = Time.deltaTime;
        left -= dt;
        // The shock ends early if the player is gone or disabled.
        if (!player || player.isDisabled || left <= 0f)
        {
            Finish();
            return;
        }
        Vector3 centre = Centre();
        transform.position = centre;
        // Full until the last 0.4 seconds, then fading out.
        float strength = Mathf.Clamp01(left / 0.4f);
        rearc -= dt;
        if (rearc <= 0f)
        {
            rearc = 0.05f; // arcs re-roll at 20 Hz, which reads as flicker rather than animation
            foreach (LineRenderer arc in arcs!)
            {
                // Each arc shows on about four re-rolls in five, so the set never looks steady.
                bool live = Random.value < 0.8f;
                arc.enabled = live;
                if (!live)
                {
                    continue;
                }
                Vector3 a = centre + Random.insideUnitSphere * 0.45f;
                Vector3 b = centre + Random.insideUnitSphere * 0.45f;
                for (int i = 0; i < Points; i++)
                {
                    float t = (float)i / (Points - 1);
                    // Because sin(t·π) is 0 at both ends and 1 in the middle, the endpoints stay
                    // on a and b while the middle point jitters up to 0.08.
                    arc.SetPosition(i, Vector3.Lerp(a, b, t) + Random.insideUnitSphere * 0.08f * Mathf.Sin(t * Mathf.PI));
                }
                Color colour = Color.Lerp(new Color(0.3f, 0.6f, 1f), new Color(0.9f, 0.97f, 1f), Random.value) * strength;
                arc.startColor = arc.endColor = colour;
            }
        }
        // The glow flickers between 1.5 and 4, scaled by the fade.
        glow!.intensity = (1.5f + 2.5f * Random.value) * strength;
        crackle -= dt;
        AudioClip? snap = Sfx.One("gun_fire_short");
        if (crackle <= 0f && snap)
        {
            crackle = Random.Range(0.18f, 0.32f);
            sound!.pitch = Random.Range(1.3f, 1.7f);
            sound.PlayOneShot(snap, 0.35f * strength);
        }
        // A chance of dt × 12 per frame averages about twelve zaps a second: at 60 fps, dt ≈
        // 0.0167 gives a 0.2 chance per frame.
        if (player == PlayerAvatar.instance && Random.value < dt * 12f)
        {
            Gun.Zapped(0.12f);
        }
        jolt -= dt;
        // Only the host pushes the ragdoll, once every 0.12 to 0.22 seconds.
        if (Net.IsHost && player.tumble && jolt <= 0f)
        {
            jolt = Random.Range(0.12f, 0.22f);
            player.tumble.TumbleTorque(Random.onUnitSphere * 12f);
            player.tumble.TumbleForce(Random.insideUnitSphere * 1.5f + Vector3.up * 0.5f);
        }
    }

    private void Finish()
    {
        // The tumble is released only on the host, and only when the player is still tumbling and
        // not disabled.
        if (Net.IsHost && player && player.tumble && player.isTumbling && !player.isDisabled)
        {
            player.tumble.TumbleRequest(false, false);
        }
        Destroy(gameObject);
    }
}
