using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalek;

/// <summary>
/// The dalek itself: the converted meshes and materials, the parts that turn,
/// and the fixtures that light the eye and the lamps on his chest.
/// </summary>
sealed class Body : MonoBehaviour
{
    internal const float Height = 1.75f;

    static int count;
    internal int Id;
    internal Enemy Enemy;
    internal Transform Self;
    internal Gun Gun;

    /// <summary>The point he looks at while the gun is not aiming.</summary>
    internal Vector3? LookAt;

    /// <summary>Turns the eye to its locked-on colour and makes it pulse.</summary>
    internal bool Locked;

    static readonly Color EyeCalm = new(0.25f, 0.6f, 2.6f);
    static readonly Color EyeLocked = new(3.2f, 0.12f, 0.05f);
    static readonly Color LightsOn = new(2.4f, 2.1f, 1.5f);

    DalekAssets assets;
    Transform model, top, dome, eye, gun;
    Material[] materials;
    Color[] baseColours;
    Material eyeMaterial, lightsMaterial;
    Light eyeLight, domeLight;
    Transform eyeGlow;
    Material eyeGlowMaterial;
    Transform[] lightGlows;
    Material lightGlowMaterial;
    AudioSource voice, hum;
    readonly Dictionary<string, Transform> markers = new();

    float topYaw, domeYaw, eyePitch;

    internal Vector3 Eyes => Marker("eye_tip");
    internal Vector3 GunTip => Marker("gun_tip");
    internal Vector3 TopForward => top ? top.forward : transform.forward;
    internal Vector3 LookForward => eye ? eye.forward : transform.forward;
    internal bool Talking => voice && voice.isPlaying;
    internal float Speed => speed;
    /// <summary>
    /// If a marker is absent or destroyed, this falls back to 1.4 units above the root.
    /// </summary>
    Vector3 Marker(string name) => markers.TryGetValue(name, out var m) && m ? m.position : transform.position + Vector3.up * 1.4f;
    float gunYaw, gunPitch;
    float lockBlend;
    float flash;
    float bob;

    internal static Body Create(Transform physicsBody, Transform self, float floor)
    {
        var assets = DalekAssets.Get();
        var root = new GameObject("Dalek");
        root.transform.SetParent(physicsBody, false);
        root.transform.localPosition = new Vector3(0, floor, 0);

        var body = root.AddComponent<Body>();
        // Ids count up from 1 across all daleks and are never reused.
        body.Id = ++count;
        body.Self = self;
        body.assets = assets;

        // The model, scaled, under the root.
        body.model = new GameObject("Model").transform;
        body.model.SetParent(root.transform, false);
        body.model.localScale = Vector3.one * Plugin.Scale.Value;

        // A copy of each material, so each dalek lights its own eye and lamps.
        body.materials = assets.Materials.Select(m => new Material(m)).ToArray();
        // Kept so Tint can blend back to the original colours after a hit.
        body.baseColours = body.materials.Select(m => m.color).ToArray();
        int eyeIndex = Array.IndexOf(assets.MaterialNames, "eye");
        int lightsIndex = Array.IndexOf(assets.MaterialNames, "lights");
        body.eyeMaterial = eyeIndex >= 0 ? body.materials[eyeIndex] : null;
        body.lightsMaterial = lightsIndex >= 0 ? body.materials[lightsIndex] : null;

        var parts = new Transform[assets.Parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            var part = assets.Parts[i];
            var go = new GameObject(part.Name);
            // parts[part.Parent] is filled only if the parent came earlier in the file.
            go.transform.SetParent(part.Parent < 0 ? body.model : parts[part.Parent], false);
            go.transform.localPosition = part.LocalPosition;
            go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = part.MaterialOfSub.Select(m => body.materials[m]).ToArray();
            parts[i] = go.transform;
        }

        // The first part with the name wins.
        Transform Find(string name) => parts.FirstOrDefault(p => p.name == name);

        body.top = Find("top");
        body.dome = Find("dome");
        body.eye = Find("eye");
        body.gun = Find("gun");
        // The rest position that the recoil offsets from.
        body.gunRest = body.gun ? body.gun.localPosition : Vector3.zero;

        // The markers, each a child of its part, so it turns with it.
        foreach (var pair in assets.Markers)
        {
            var go = new GameObject(pair.Key).transform;
            go.SetParent(parts[pair.Value.Part], false);
            go.localPosition = pair.Value.Position;
            body.markers[pair.Key] = go;
        }

        // The fixtures. Out on the parts that carry them, so they turn with them; the dome lamp
        // sits on the root when there is no dome.
        Fx.Init();
        // "eye_tip" is required here; the dictionary lookup throws if the file lacks it.
        body.eyeLight = body.PointLight("EyeLight", body.markers["eye_tip"], 3.5f);
        body.domeLight = body.PointLight("DomeLight", body.dome ? body.dome : root.transform, 3.0f);
        body.domeLight.transform.localPosition = new Vector3(0, 0.18f, 0);
        body.domeLight.color = new Color(1f, 0.9f, 0.7f);

        // One additive plane on the eye, one on each lamp.
        body.eyeGlowMaterial = Fx.Additive(Fx.SoftTexture, 0.5f);
        body.eyeGlow = Fx.Quad("EyeGlow", body.markers["eye_tip"], body.eyeGlowMaterial).transform;
        body.lightGlowMaterial = Fx.Additive(Fx.SoftTexture, 0.5f);
        // A glow is made only for the lamp markers the file has.
        body.lightGlows = new[] { "light_l", "light_r" }.Where(body.markers.ContainsKey).Select(n =>
            Fx.Quad("LightGlow", body.markers[n], body.lightGlowMaterial).transform).ToArray();

        // The voice rides on the dome so it turns with it, or sits on the root when there is no
        // dome.
        body.voice = Sfx.Source(body.dome ? body.dome.gameObject : root, Plugin.VoiceRange.Value);

        body.hum = Sfx.Source(root, 18, looped: true);
        body.hum.minDistance = 2f;

        // Seeded so the first frame does not read the distance from the origin as speed.
        body.lastPosition = root.transform.position;
        body.Gun = root.AddComponent<Gun>();
        // Init runs after every field above is set, since Gun receives the finished body.
        body.Gun.Init(body);

        root.AddComponent<Theme>().Init(body);
        return body;
    }

    Light PointLight(string name, Transform parent, float range)
    {
        var go = new GameObject(name);
        var component = go.AddComponent<Light>();
        go.transform.SetParent(parent, false);
        component.type = LightType.Point;
        component.range = range;
        // Starts dark; Glow sets the intensity every frame.
        component.intensity = 0;
        component.shadows = LightShadows.None;
        component.renderMode = LightRenderMode.ForcePixel;
        return component;
    }

    internal void Flash() => flash = 1;

    bool Stunned => Enemy && Enemy.IsStunned();

    internal void Say(AudioClip clip, bool shout = false)
    {
        if (!clip || !voice) return;
        // Stopped first so a new line cuts off the one playing.
        voice.Stop();
        Sfx.Carry(voice, shout ? Plugin.ShoutRange.Value : Plugin.VoiceRange.Value);
        voice.clip = clip;
        voice.volume = Plugin.VoiceVolume.Value;
        voice.Play();
    }

    internal void Quiet()
    {
        if (voice) voice.Stop();
    }

    float recoil;
    Vector3 gunRest;

    /// <summary>The gun throws back one beat and settles.</summary>
    internal void Recoil() => recoil = 1f;

    // ------------------------------------------------------------------

    Vector3 lastPosition;
    float speed;

    void LateUpdate() => Safe.Run("body", Animate);

    void Animate()
    {
        // The step is capped at 0.05 s so a long frame neither swings the parts far nor inflates
        // speed. A zero step (paused) returns early, before the division below.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        if (dt <= 0) return;

        // How fast he is going - the hover loop rises and falls with it. Capped, so a jump
        // in position does not count as speed.
        var velocity = (transform.position - lastPosition) / dt;
        lastPosition = transform.position;
        // The factor 1 - e^(-4dt) smooths the same at any frame rate. At dt 0.02 it closes about
        // 7.7% of the gap. Only horizontal speed counts, capped at 5.
        speed = Mathf.Lerp(speed, Mathf.Min(new Vector3(velocity.x, 0, velocity.z).magnitude, 5f),
            1f - Mathf.Exp(-dt * 4f));

        // A slow bob, and a shake while he is hit.
        bob += dt;
        // The shake shrinks with flash, which Tint lowers to 0 over a quarter second.
        var rock = flash > 0 ? UnityEngine.Random.insideUnitSphere * 0.015f * flash : Vector3.zero;
        model.localPosition = new Vector3(0, Mathf.Sin(bob * 1.6f) * 0.015f, 0) + rock;

        Aim(dt);
        Glow(dt);
        Hum();
        Tint(dt);
    }

    /// <summary>
    /// Turns the top, dome, eye and gun towards the gun's aim or the point he looks at,
    /// or lets the dome wander when there is neither.
    /// </summary>
    void Aim(float dt)
    {
        // The gun's aim while it is busy, else where he looks.
        var target = Gun && Gun.Busy ? Gun.Aim : LookAt;

        float wantYaw = 0, wantDome = 0, wantPitch = 0, wantGun = 0, wantTilt = 0;

        if (target is { } point)
        {
            Vector3 toPoint = transform.InverseTransformDirection(point - transform.position);
            // In local space, atan2(x, z) is 0 straight ahead and positive to the right. The ±150°
            // limit keeps the top from turning fully round.
            wantYaw = Mathf.Clamp(Mathf.Atan2(toPoint.x, toPoint.z) * Mathf.Rad2Deg, -150f, 150f);

            if (eye)
            {
                // Pitch is worked out against the top's wanted yaw, so the eye points at the target.
                Quaternion reference = Quaternion.Inverse(Quaternion.Euler(0, wantYaw, 0) * transform.rotation);
                Vector3 toEye = reference * (point - eye.position);
                wantPitch = Mathf.Clamp(
                    -Mathf.Atan2(toEye.y, new Vector2(toEye.x, toEye.z).magnitude) * Mathf.Rad2Deg,
                    -25f, 35f);
            }

            if (gun && top)
            {
                // Measured from the top's current yaw rather than the wanted one, so the gun makes
                // up the gap while the top is still turning.
                Vector3 toGunPoint = Quaternion.Inverse(transform.rotation * Quaternion.Euler(0, topYaw, 0)) * (point - gun.position);
                wantGun = Mathf.Clamp(Mathf.Atan2(toGunPoint.x, toGunPoint.z) * Mathf.Rad2Deg, -30f, 30f);
                wantTilt = Mathf.Clamp(-Mathf.Atan2(toGunPoint.y, new Vector2(toGunPoint.x, toGunPoint.z).magnitude) * Mathf.Rad2Deg, -35f, 35f);
            }
        }
        else if (Stunned)
        {
            // Stunned: the dome twitches and the eye droops.
            wantDome = Mathf.Sin(bob * 2.3f) * 55 + Mathf.Sin(bob * 5.1f) * 20;
            wantPitch = 32 + Mathf.Sin(bob * 3f) * 6;
        }
        else
        {
            wantDome = Mathf.Sin(bob * 0.45f) * 40 + Mathf.Sin(bob * 1.1f) * 8;
            wantPitch = Mathf.Sin(bob * 0.7f) * 6;
        }

        // MoveTowardsAngle wraps at 360° for the yaws. Rates are in degrees per second, so the top
        // takes about 1.4 s to swing 150°. With a target the dome's wanted yaw is 0, so it settles
        // back to centre.
        topYaw = Mathf.MoveTowardsAngle(topYaw, wantYaw, 110 * dt);
        domeYaw = Mathf.MoveTowardsAngle(domeYaw, wantDome, 45 * dt);
        eyePitch = Mathf.MoveTowards(eyePitch, wantPitch, 60 * dt);
        gunYaw = Mathf.MoveTowards(gunYaw, wantGun, 90 * dt);
        gunPitch = Mathf.MoveTowards(gunPitch, wantTilt, 90 * dt);

        if (top) top.localRotation = Quaternion.Euler(0, topYaw, 0);
        if (dome) dome.localRotation = Quaternion.Euler(0, domeYaw, 0);
        if (eye) eye.localRotation = Quaternion.Euler(eyePitch, 0, 0);

        // The gun throws back along its barrel and settles.
        recoil = Mathf.MoveTowards(recoil, 0, dt * 7f);
        if (gun)
        {
            gun.localRotation = Quaternion.Euler(gunPitch, gunYaw, 0);
            // Offset along the gun's own forward, so it kicks back along the barrel whatever the
            // aim.
            gun.localPosition = gunRest - gun.localRotation * Vector3.forward * (0.035f * recoil);
        }
    }

    /// <summary>
    /// The eye shifts from its calm colour to its locked one and flickers while stunned;
    /// the lamps glow with his voice.
    /// </summary>
    void Glow(float dt)
    {
        // Reaches full lock or calm in a third of a second.
        lockBlend = Mathf.MoveTowards(lockBlend, Locked ? 1 : 0, dt * 3);
        // While stunned, the flicker is rerolled every frame: 25% of frames drop to 0.1. When
        // locked, it pulses between 0.7 and 1.0.
        float flicker = Stunned ? (UnityEngine.Random.value < 0.25f ? 0.1f : 0.6f)
            : Locked ? 0.85f + 0.15f * Mathf.Sin(Time.time * 9f) : 1f;

        var glow = Color.Lerp(EyeCalm, EyeLocked, lockBlend) * flicker;
        if (eyeMaterial) eyeMaterial.SetColor("_EmissionColor", glow);
        // Dividing by the largest component keeps the light's colour within 0..1 while the HDR
        // emission drives the material; EyeLocked becomes about (1, 0.04, 0.02). The 0.01 floor
        // avoids dividing by zero.
        var tint = new Color(glow.r, glow.g, glow.b) / Mathf.Max(glow.maxColorComponent, 0.01f);
        eyeLight.color = tint;
        eyeLight.intensity = 1.6f * flicker;

        var camera = Camera.main;               // "billboarded": face the camera
        if (camera)
        {
            eyeGlow.rotation = camera.transform.rotation;
            foreach (var g in lightGlows) g.rotation = camera.transform.rotation;
        }
        eyeGlow.localScale = Vector3.one * (0.14f + 0.04f * lockBlend);
        Fx.SetTint(eyeGlowMaterial, tint * 0.45f * flicker);

        // The lamps follow the loudness of his voice.
        float level = 0;
        if (voice && voice.isPlaying)
        {
            // This reads the last 256 samples of channel 0. Their RMS times 7 is clamped to 0..1,
            // so an RMS of 0.1 gives 0.7.
            voice.GetOutputData(samples, 0);
            float sum = 0;
            foreach (var s in samples) sum += s * s;
            level = Mathf.Clamp01(Mathf.Sqrt(sum / samples.Length) * 7f);
        }
        // Up fast, down slow - the lamps fade a beat after he stops.
        talk = level > talk ? Mathf.Lerp(talk, level, 1f - Mathf.Exp(-dt * 30f))
            : Mathf.MoveTowards(talk, level, dt * 5f);

        if (lightsMaterial) lightsMaterial.SetColor("_EmissionColor", LightsOn * talk);
        domeLight.intensity = 1.8f * talk;
        foreach (var g in lightGlows) g.localScale = Vector3.one * (0.12f * talk);
        Fx.SetTint(lightGlowMaterial, new Color(1f, 0.9f, 0.7f) * 0.5f * talk);
    }
    float talk;
    readonly float[] samples = new float[256];

    void Hum()
    {
        var clip = Sfx.One("hover_loop");
        if (!clip) return;
        if (!hum.isPlaying)
        {
            hum.clip = clip;
            // The hum starts at a random point so several daleks do not hum in step. The 0.9 keeps
            // it off the very end of the clip.
            hum.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            hum.Play();
        }
        // Full at 1.5 units/s. Volume runs from 45% to 100% of the setting, and pitch from 0.94 to
        // 1.04.
        float speedFactor = Mathf.Clamp01(speed / 1.5f);
        hum.volume = Plugin.HoverVolume.Value * (0.45f + 0.55f * speedFactor);
        hum.pitch = 0.94f + 0.1f * speedFactor;
    }

    void Tint(float dt)
    {
        if (flash <= 0) return;
        // A flash lasts a quarter second. The last pass runs with flash at 0, which puts the base
        // colours back.
        flash = Mathf.Max(0, flash - dt * 4f);
        for (int i = 0; i < materials.Length; i++)
        {
            // Eye and lamp emission belong to Glow.
            if (materials[i] == eyeMaterial || materials[i] == lightsMaterial) continue;
            materials[i].color = Color.Lerp(baseColours[i], new Color(1f, 0.15f, 0.1f), flash);
            materials[i].SetColor("_EmissionColor", new Color(0.6f, 0.02f, 0f) * flash);
        }
    }

    void OnDisable()
    {
        if (hum) hum.Stop();
        if (voice) voice.Stop();
    }

    // The copied materials and the glows are his own, so they go with him.
    void OnDestroy()
    {
        foreach (var m in materials) Destroy(m);
        Destroy(eyeGlowMaterial);
        Destroy(lightGlowMaterial);
    }
}
