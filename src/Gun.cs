using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dalek
{
    // A timed beam from the eye to where the shot lands. Brief bolts (a torn ribbon of arc
    // fading along its path) and charged beams (a flash at the barrel, then a held line).
    internal sealed class Gun : MonoBehaviour
    {
        /// <summary>
        /// Each bolt fades out over this many seconds; a new Bolt call restarts the fade.
        /// </summary>
        const float BoltTime = 0.22f;
        const float BeamFadeIn = 0.08f, BeamFadeOut = 0.25f;   // the long beam's ease in and out, seconds
        const float Reach = 40f;
        const int Points = 12;                         // jagged arc polyline end to end
        static readonly Color Core = new Color(0.85f, 0.95f, 1f);
        static readonly Color Glow = new Color(0.15f, 0.45f, 1f);

        // The controller sets these before firing:
        internal Vector3 Aim;        // where the gun should point, world space
        internal bool Busy;          // a burst or a hold-to-fire beam in hand
        internal bool Beaming => chargeLeft > 0f || beamLeft > 0f;
        internal Action<PlayerAvatar> OnShock;

        Body body;
        LineRenderer core, glow;
        Material coreMaterial, glowMaterial, flashMaterial;
        Transform muzzle, impact;              // quads: flash at the barrel, burst at the shot
        Light muzzleLight, impactLight;        // the firing lamp: flash at the barrel, glow at the shot
        readonly Vector3[] jitter = new Vector3[Points];
        ParticleSystem sparks;
        AudioSource shot;

        float boltLeft;                              // a brief shot in flight
        Vector3 from, to, normal;
        bool hit;
        readonly HashSet<object> touched = new HashSet<object>();   // damaged during THIS beam, once each
        float lootTimer;                             // spreads object-breaking over the beam, one prop at a time
        float rejitter;
        float chargeLeft;            // flash on barrel, waiting on the spin-up
        float beamLeft, beamTotal;   // the firing, and its whole length, for the fade envelope
        Vector3 beamDir;
        Collider beamStruck;

        internal void Init(Body b)
        {
            body = b;
            coreMaterial = Fx.Additive(Fx.BeamTexture, 1f);
            glowMaterial = Fx.Additive(Fx.BeamTexture, 1f);
            core = Line("Core", coreMaterial);
            glow = Line("Glow", glowMaterial);
            flashMaterial = Fx.Additive(Fx.SoftTexture, 0.5f);
            muzzle = Fx.Quad("Muzzle", transform, flashMaterial).transform;
            impact = Fx.Quad("Impact", transform, flashMaterial).transform;
            muzzleLight = PointLight("MuzzleLight", 5f);
            impactLight = PointLight("ImpactLight", 5f);
            sparks = Fx.Sparks(transform, new Color(0.8f, 0.95f, 1f), new Color(0.3f, 0.6f, 1f), new Color(0.05f, 0.15f, 0.8f));
            shot = Sfx.Source(gameObject, Reach);
            shot.minDistance = 5f;
            Show(false);
        }

        LineRenderer Line(string name, Material material)
        {
            var line = new GameObject(name).AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false);
            line.useWorldSpace = true;
            line.positionCount = Points;
            line.material = material;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCapVertices = 2;
            return line;
        }

        // A point light parked with the beam: the shot lights the scene around where it lands.
        Light PointLight(string name, float range)
        {
            var l = new GameObject(name).AddComponent<Light>();
            l.transform.SetParent(transform, false);
            l.type = LightType.Point;
            l.color = new Color(0.35f, 0.6f, 1f);
            l.range = range;
            l.shadows = LightShadows.None;
            l.renderMode = LightRenderMode.ForcePixel;   // below the dynamic light cap: always lights
            l.enabled = false;
            return l;
        }

        // Where the bolt ends: the first surface along the line, else out at full reach.
        // His own colliders don't count; triggers are ignored. Vanilla's vision mask.
        internal bool Trace(Vector3 aim, out Vector3 end, out Vector3 surface, out Collider struck)
        {
            Vector3 origin = body.GunTip;
            Vector3 dir = (aim - origin).normalized;
            LayerMask solid = SemiFunc.LayerMaskGetVisionObstruct();
            end = origin + dir * Reach;
            surface = -dir;
            struck = null;
            float best = Reach;
            foreach (var hit in Physics.RaycastAll(origin, dir, Reach, solid, QueryTriggerInteraction.Ignore))
            {
                // Skips anything under his own root, so the ray can start inside his body without
                // stopping on it. With no Self set, nothing is skipped.
                if (body.Self && hit.transform.IsChildOf(body.Self)) continue;
                // RaycastAll returns hits in no set order, so the nearest is kept by hand; on a
                // tie the earlier hit stays.
                if (hit.distance >= best) continue;
                best = hit.distance;
                end = hit.point;
                surface = hit.normal;
                struck = hit.collider;
            }
            return struck;   // a null collider is open air
        }

        // A brief shot from the muzzle to the impact, fading out over BoltTime. The arc and the
        // glow share one jitter field, the glow wider and dimmer.
        internal void Bolt(Vector3 end, bool struck, Vector3 surface)
        {
            from = body.GunTip;
            to = end;
            hit = struck;
            normal = surface;
            boltLeft = BoltTime;
            rejitter = 0f;
            body.Recoil();
            Play(Sfx.One("gun_fire_short") ?? Sfx.One("gun_fire"), 0.9f);
            if (hit) Fx.EmitSparks(sparks, to, normal, 18f);
            if (GameDirector.instance) GameDirector.instance.CameraShake.ShakeDistance(2f, 2f, 8f, to, 0.2f);
            var me = PlayerAvatar.instance;   // a shot that meets you
            // Only a strike within 1.2 m of the local player's chest tints their screen, for 0.25
            // s, the beam's fade-out time.
            if (me && hit && Vector3.Distance(Brain.Chest(me), to) < 1.2f) Zapped(BeamFadeOut);
        }

        // Begins a timed beam: charge seconds at the barrel, then the fire envelope and its damage.
        internal void Beam(Vector3 dir, float charge, float seconds)
        {
            // Drops any bolt still fading so it doesn't reappear once the beam ends.
            boltLeft = 0f;
            beamDir = dir.normalized;
            // The floors keep both timers positive, so Beaming is true straight after this call
            // and Step hands the next frame to StepBeam.
            chargeLeft = Mathf.Max(0.05f, charge);
            beamLeft = beamTotal = Mathf.Max(0.1f, seconds);
            // Each beam may hurt each target once; the set is emptied only here.
            touched.Clear();
            lootTimer = 0f;
            rejitter = 0f;
        }

        // The controller lets go before the beam is done.
        internal void CancelBeam()
        {
            chargeLeft = beamLeft = 0f;
        }

        void Play(AudioClip clip, float volume)
        {
            if (clip)
            {
                shot.pitch = UnityEngine.Random.Range(0.94f, 1.06f);   // shots never sound alike
                shot.PlayOneShot(clip, volume);
            }
        }

        // The hit's effect on your own screen: a blue vignette, drained saturation and raised
        // contrast for time seconds, plus a camera jolt.
        internal static void Zapped(float time)
        {
            var me = PlayerAvatar.instance;
            var target = me ? me.gameObject : null;
            if (PostProcessing.Instance && target)
            {
                PostProcessing.Instance.VignetteOverride(new Color(0.1f, 0.35f, 1f), 0.55f, 1f, 30f, 6f, time, target);
                PostProcessing.Instance.SaturationOverride(-70f, 30f, 6f, time, target);
                PostProcessing.Instance.ContrastOverride(25f, 30f, 6f, time, target);
            }
            if (GameDirector.instance) GameDirector.instance.CameraImpact.Shake(3f, 0.1f);
        }

        void LateUpdate()
        {
            Safe.Run("gun", Step);
        }

        void Step()
        {
            float dt = Time.deltaTime;
            // A charging or firing beam owns the renderers; the bolt branch runs only once both
            // timers are spent.
            if (chargeLeft > 0f || beamLeft > 0f) { StepBeam(dt); return; }
            if (boltLeft <= 0f) { Show(false); return; }
            boltLeft -= dt;
            // Smoothstep of the time remaining: half left gives 0.5, a quarter left gives about
            // 0.16, so the bolt dims fast near its end.
            float fade = Mathf.Clamp01(boltLeft / BoltTime), decay = fade * fade * (3f - 2f * fade);
            Draw(body.GunTip, to, decay, 1f, dt);
        }

        // Fires along the locked direction while this runs; flashes on the barrel while it charges,
        // steady while it fires, fades as it ends.
        void StepBeam(float dt)
        {
            Vector3 origin = body.GunTip;
            var cam = Camera.main;
            if (chargeLeft > 0f)
            {
                chargeLeft -= dt;
                // Brightness ramps only over the last 0.5 s of charge. With 1.2 s of charge p
                // stays 0 for 0.7 s, then climbs to 1. A charge shorter than 0.5 s starts
                // part-lit.
                float p = 1f - Mathf.Clamp01(chargeLeft / 0.5f);
                core.enabled = glow.enabled = false;
                impact.gameObject.SetActive(false);
                impactLight.enabled = false;
                muzzle.gameObject.SetActive(true);
                muzzle.position = origin;
                if (cam) muzzle.rotation = cam.transform.rotation;
                float flicker = 0.75f + 0.25f * UnityEngine.Random.value;
                muzzle.localScale = Vector3.one * (0.1f + 0.4f * p) * flicker;
                Fx.SetTint(flashMaterial, new Color(0.4f, 0.7f, 1f) * (0.4f + 0.6f * p) * flicker);
                muzzleLight.enabled = true;
                muzzleLight.transform.position = origin;
                muzzleLight.intensity = 3f * p * flicker;
                // True only on the frame the charge crosses zero, so the fire sound and recoil
                // happen once per beam.
                if (chargeLeft <= 0f)
                {
                    Play(Sfx.One("gun_fire") ?? Sfx.One("gun_fire_short"), 1f);   // the sustained laser shot
                    body.Recoil();
                }
                return;
            }
            beamLeft -= dt;
            float elapsed = beamTotal - beamLeft;
            // Rises over the first 0.08 s and falls over the last 0.25 s, the two ramps
            // multiplied. For a 1.5 s beam, 0.04 s in gives 0.5, it is full from 0.08 s until 0.25
            // s remain, and 0.1 s left gives 0.4.
            float env = Mathf.Clamp01(elapsed / BeamFadeIn) * Mathf.Clamp01(beamLeft / BeamFadeOut);
            // The aim point sits 10 m along the locked direction, so the beam keeps its line while
            // its start follows the muzzle each frame.
            bool struck = Trace(origin + beamDir * 10f, out Vector3 end, out Vector3 surface, out Collider collider);
            to = end;
            normal = surface;
            hit = struck;
            beamStruck = collider;
            Draw(origin, end, env, 1.8f, dt);
            if (hit) Fx.EmitSparks(sparks, end, surface, dt * 90f);
            // A chance of dt times 8 per frame averages about eight shakes a second at any frame
            // rate.
            if (GameDirector.instance && UnityEngine.Random.value < dt * 8f)
                GameDirector.instance.CameraShake.ShakeDistance(2.5f, 2f, 10f, end, 0.2f);
            // Only the host applies damage; other clients just draw the beam.
            if (Net.IsHost && beamLeft > 0.125f) Touch(beamStruck, end);   // nothing is touched in the beam's last 0.125 s
            if (beamLeft <= 0f) Show(false);
        }

        void Draw(Vector3 start, Vector3 end, float power, float thickness, float dt)
        {
            Show(true);
            rejitter -= dt;
            if (rejitter <= 0f)
            {
                // New offsets come every 0.03 s rather than every frame, so the arc crackles at
                // the same pace at any frame rate.
                rejitter = 0.03f;
                float length = Vector3.Distance(start, end);
                for (int n = 0; n < Points; n++)
                {
                    float taper = Mathf.Sin(n / (float)(Points - 1) * Mathf.PI);   // pinned at both ends
                    // Amplitude grows with length: a 20 m shot gets 0.04 + 0.08 = 0.12, times
                    // thickness, before the taper.
                    jitter[n] = UnityEngine.Random.insideUnitSphere * (0.04f + 0.004f * length) * taper * thickness;
                }
            }
            for (int n = 0; n < Points; n++)
            {
                Vector3 p = Vector3.Lerp(start, end, n / (float)(Points - 1));
                // The core takes 35% of the glow's offsets, so it bends the same way and stays
                // inside it.
                core.SetPosition(n, p + jitter[n] * 0.35f);
                glow.SetPosition(n, p + jitter[n]);
            }
            // At thickness 1 the core runs from 0.025 to 0.075 wide as power goes from 0 to 1; the
            // beam's 1.8 raises the top to 0.135.
            core.widthMultiplier = 0.05f * thickness * (0.5f + power);
            glow.widthMultiplier = 0.22f * thickness * (0.4f + power);
            core.startColor = core.endColor = Core * (0.6f + power);
            glow.startColor = glow.endColor = Glow * (0.4f + power);

            var cam = Camera.main;
            muzzle.position = start;
            // Lifted 5 cm along the surface normal so the burst sits in front of what it hit.
            impact.position = end + normal * 0.05f;
            if (cam) muzzle.rotation = impact.rotation = cam.transform.rotation;
            muzzle.localScale = Vector3.one * (0.35f * power * thickness);
            impact.localScale = Vector3.one * (hit ? 0.7f * power * thickness : 0f);
            Fx.SetTint(flashMaterial, new Color(0.4f, 0.7f, 1f) * power);

            // The firing lamp: lights the shot's origin and, when it strikes something, its end.
            muzzleLight.transform.position = start;
            muzzleLight.intensity = 4f * power;
            impactLight.transform.position = end + normal * 0.3f;
            impactLight.enabled = hit;
            impactLight.intensity = 5f * power;
        }

        // Nothing draws while off; flipping the renderers per shot is all the toggling there is.
        void Show(bool on)
        {
            // Before Init there are no renderers. The toggles are skipped only when the core and
            // the muzzle, which a charge lights without the core, are already as asked.
            if (!core || (core.enabled == on && muzzle.gameObject.activeSelf == on)) return;
            core.enabled = glow.enabled = on;
            muzzle.gameObject.SetActive(on);
            impact.gameObject.SetActive(on);
            muzzleLight.enabled = on;
            impactLight.enabled = on && hit;   // only lands when the shot strikes something
        }

        void OnDisable()
        {
            // Clears every timer, so a re-enabled gun doesn't resume a half-drawn shot.
            boltLeft = chargeLeft = beamLeft = 0f;
            Busy = false;
            Show(false);
        }

        // Each gun's materials are its own, so they go with it.
        void OnDestroy()
        {
            Destroy(coreMaterial);
            Destroy(glowMaterial);
            Destroy(flashMaterial);
            if (sparks) Destroy(sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial);
        }

        // Damage from one shot reaching a player, a monster (other than the shooter) or a prop.
        internal void Damage(Collider struck, Vector3 point)
        {
            if (!struck) return;
            // One target per shot, checked in order: a player, else a monster, else a prop.
            var player = Sight.Owner(struck.transform);
            if (player) { HurtPlayer(player, Plugin.ShotDamage.Value, point); return; }
            Enemy other = EnemyOf(struck);
            if (other) HurtEnemy(other, Plugin.EnemyShotDamage.Value, point);
            else
            {
                var prop = struck.GetComponentInParent<PhysGrabObject>();
                if (prop && prop.impactDetector) prop.impactDetector.BreakLight(point, false);
            }
        }

        void Touch(Collider struck, Vector3 point)   // a beam's hit: damage once per target, and a shock for players
        {
            // Counts down before the null check, so the 0.4 s spacing between prop breaks runs in
            // real time even while the beam strikes nothing.
            lootTimer -= Time.deltaTime;
            if (!struck) return;
            var player = Sight.Owner(struck.transform);
            if (player)
            {
                // Add returns false for a player already hit in this beam, so each player is hurt
                // and knocked over only once.
                if (player.isDisabled || !touched.Add(player)) return;
                HurtPlayer(player, Plugin.BeamDamage.Value, point);
                // A ShockSeconds of 0 leaves the hit as damage alone, and a player disabled by the
                // hit itself isn't thrown.
                if (Plugin.ShockSeconds.Value > 0f && player.tumble && !player.isDisabled)
                {
                    player.tumble.TumbleRequest(true, false);
                    player.tumble.TumbleForce(beamDir * 10f + Vector3.up * 3f);   // thrown off its feet
                    player.tumble.TumbleTorque(-player.transform.right * 45f);
                    player.tumble.TumbleOverrideTime(Plugin.ShockSeconds.Value);
                    OnShock?.Invoke(player);
                }
                return;
            }
            Enemy other = EnemyOf(struck);
            if (other) { if (touched.Add(other)) HurtEnemy(other, Plugin.EnemyBeamDamage.Value, point); return; }
            var prop = struck.GetComponentInParent<PhysGrabObject>();
            if (prop && prop.impactDetector && lootTimer <= 0f) { lootTimer = 0.4f; prop.impactDetector.BreakLight(point, false); }
        }

        void HurtPlayer(PlayerAvatar player, int damage, Vector3 point)
        {
            if (player.isDisabled || !player.playerHealth || damage <= 0) return;
            int enemy = body.Enemy ? SemiFunc.EnemyGetIndex(body.Enemy) : -1;   // credits him as the hurter
            // The local player is hurt directly; anyone else is hurt through HurtOther with the
            // point of the hit.
            if (player == PlayerAvatar.instance) player.playerHealth.Hurt(damage, false, enemy);
            else player.playerHealth.HurtOther(damage, point, false, enemy);
        }

        void HurtEnemy(Enemy other, int damage, Vector3 point)
        {
            // He never hurts himself, and a damage of 0 leaves other monsters untouched.
            if (other != body.Enemy && other.HasHealth && damage > 0)
                other.Health.Hurt(damage, (point - transform.position).normalized);
        }

        static Enemy EnemyOf(Collider c)
        {
            var rb = c.GetComponentInParent<EnemyRigidbody>();   // a monster's colliders live on this object
            return rb ? rb.enemy : c.GetComponentInParent<Enemy>();
        }
    }
}
