using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

namespace Dalek;

/// <summary>
/// One dalek's mind: decides where to go, who to kill, and drives the puppet.
///
/// It borrows everything physical from the enemy template (the nav agent for
/// getting around, the health component, the noise events),
/// and leaves all of REPO's own AI machinery off.
/// </summary>
internal sealed class Brain : MonoBehaviour, IPunObservable
{
    const float CatchUpSpeed = 8f, Spread = 0.12f;

    internal Enemy enemy = null!;
    EnemyParent parent = null!;
    PhotonView view = null!;
    Body body = null!;
    Gun gun = null!;
    Sight sight = null!;
    Transform feet = null!;

    // the mind
    enum Mode { Patrol, Investigate, Engage, Pursue, Leave }
    Mode mode;
    PlayerAvatar? target;
    Vector3 lastSeen;                       // where we think they are
    Vector3 lastChest;                      // where the chest was a moment ago
    Vector3 moving;                         // roughly how fast they're going (metres per second)
    float lastSeenAt = -99f;
    readonly Queue<(float time, Vector3 pos)> trail = new();   // what the gun has been pointed at, timestamped
    Vector3? noise;                         // somewhere it heard something
    float tipOffAt;
    float lookAroundUntil;
    float leaveUntil;
    bool wasStunned;

    // the gun
    const float BeamCharge = 0.5f;          // the overcharge before the beam goes
    int shotsLeft;
    float nextShot;
    float nextBurst, burstAt = -1f;         // waiting for its sights / about to fire the burst or the beam
    float beamUntil = -1f;
    bool shoutedThisLock, beamNext;

    // the voice
    float voiceUntil, nextChatter, nextCombatLine;

    // the movement
    Vector3 goal;
    bool hasGoal;
    float speed;
    Quaternion facing;

    // what the other machines see
    bool looking;
    Vector3 lookAt;
    int spawns;

    /// <summary>Read when it comes into the world, so the log says what brought it.</summary>
    internal static bool debugPending;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        view = GetComponent<PhotonView>();
        parent = GetComponentInParent<EnemyParent>(true);

        Transform rigidbody = transform.parent.Find("Rigidbody");
        feet = rigidbody.Find("Feet Transform");
        body = Body.Create(rigidbody,
            parent ? parent.transform : transform.parent,
            -Shell.BodyHeight);
        body.Enemy = enemy;

        gun = body.Gun;
        gun.OnShock = p => Send(nameof(ShockRPC), p.photonView.ViewID, Plugin.ShockSeconds.Value);

        sight = new(parent ? parent.transform : transform.parent);
        facing = transform.rotation;

        GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);

        EnemyHealth health = GetComponent<EnemyHealth>();
        health.onHurt.AddListener(OnHurt);
        health.onDeath.AddListener(OnDeath);

        // The ears: the point where sound-investigation happens, which is also
        // the one place we can read the position the sound was heard at.
        if (GetComponent<EnemyStateInvestigate>() is { } ears)
            ears.onInvestigateTriggered.AddListener(() => Heard(ears.onInvestigateTriggeredPosition));
    }

    void OnSpawn()
    {
        if (!Net.IsHost)
            return;

        SemiFunc.EnemySpawn(enemy);
        mode = Mode.Patrol;
        Unlock();
        noise = null;
        hasGoal = false;
        wasStunned = false;
        facing = transform.rotation;
        // The first tip-off comes no sooner than 8 s after spawning.
        tipOffAt = Time.time + 8f;
        nextChatter = Time.time + Random.Range(4f, 10f);
        spawns++;
        string how = debugPending ? "by the debug key" : "naturally";
        // Consumed once, so a later natural spawn isn't logged as a debug one.
        debugPending = false;
        Log(spawns == 1 ? $"spawned {how}" : $"spawned {how} (back again, #{spawns} this level)");
    }

    void OnHurt()
    {
        body.Flash();
        if (Net.IsHost && mode == Mode.Leave)
            mode = Mode.Patrol;          // worth fighting after all
    }

    void OnDeath()
    {
        // Everyone: switch things off, squawk, do the parent's death particles.
        gun.Busy = false;
        body.Quiet();
        PlayAt(Sfx.One("death"), enemy.CenterTransform.position, 1f);

        Transform deathParticles = parent ? parent.transform.Find("Particles") : null;
        if (deathParticles)
        {
            foreach (var particle in deathParticles.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.transform.position = enemy.CenterTransform.position;
                particle.Play();
            }
        }

        if (GameDirector.instance)
        {
            GameDirector.instance.CameraShake.ShakeDistance(3f, 3f, 10f, enemy.CenterTransform.position, 0.5f);
            GameDirector.instance.CameraImpact.ShakeDistance(3f, 3f, 10f, enemy.CenterTransform.position, 0.05f);
        }

        // Host only: take it out of the level.
        if (Net.IsHost)
        {
            Log("destroyed");
            // Only the host despawns. The effects above play on every machine.
            parent.Despawn();
        }
    }

    /// <summary>A noise that everyone should hear; it lives long enough to outlast the clip.</summary>
    static void PlayAt(AudioClip? clip, Vector3 at, float volume)
    {
        if (!clip)
            return;
        var go = new GameObject("Dalek one-shot") { transform = { position = at } };
        var source = Sfx.Source(go, Plugin.ShoutRange.Value, spatial: false);
        Sfx.Carry(source, Plugin.ShoutRange.Value);
        source.volume = volume * Plugin.VoiceVolume.Value;
        source.clip = clip;
        source.Play();
        // Lives 0.2 s past the clip so the tail isn't cut off.
        Destroy(go, clip.length + 0.2f);
    }

    void Heard(Vector3 position)
    {
        // Noises are ignored while engaging. A later noise replaces the earlier one, but only the
        // first is logged.
        if (!Net.IsHost || mode == Mode.Engage)
            return;
        if (!noise.HasValue)
            Log($"heard something {Vector3.Distance(position, transform.position):0} m away");
        noise = position;
    }

    // --- the host's mind ----------------------------------------------------

    void Update()
    {
        if (Net.IsHost)
        {
            // Nothing is decided until the level has been generated.
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
                return;
            Safe.Run("brain", Think);
        }
        else
        {
            // Clients don't think; they only show the neck direction the host sent.
            body.LookAt = looking ? lookAt : null;
        }
    }

    void Think()
    {
        if (enemy.CurrentState == EnemyState.Despawn)
        {
            // The game is putting us to bed; make sure nothing is left switched on.
            gun.Busy = false;
            parent.Despawn();
            return;
        }

        if (enemy.IsStunned())
        {
            // Hit it with this and it goes very quiet for a while - from the
            // movement, the gun and the voice alike.
            if (!wasStunned)
            {
                wasStunned = true;
                CeaseFire();
                Say("stunned", force: true);
                Log("stunned");
            }
            // Re-disabled every frame for 0.1 s, so the agent stays off exactly as long as the
            // stun lasts. The transform is pinned to the feet so it doesn't drift from the body.
            enemy.NavMeshAgent.Disable(0.1f);
            transform.position = feet.position;
            body.LookAt = null;
            looking = false;
            return;
        }
        if (wasStunned)
        {
            // Come round where it stopped.
            wasStunned = false;
            // The body may have been knocked about while stunned. The agent resumes from where the
            // feet actually are, not where it was left.
            enemy.NavMeshAgent.Warp(feet.position, false);
            enemy.NavMeshAgent.ResetPath();
            hasGoal = false;
            nextBurst = Time.time + 1f;   // and a moment before it fires again
        }

        Vector3 eyes = body.Eyes;
        float gunRange = Plugin.GunRange.Value;

        // Lose them if they're down.
        if (target && target.isDisabled)
        {
            Log($"{target.playerName} is down");
            Unlock();
        }

        // A target stays visible out to the larger of gun range and vision range.
        bool seeing = target && sight.Visible(target, eyes, Mathf.Max(gunRange, Plugin.VisionRange.Value));

        // update what it thinks is going on

        if (seeing)
        {
            Vector3 point = Chest(target!);
            // Only updated when the previous sighting was under 0.5 s ago. A longer gap divided by
            // one frame's time would give a huge speed. At 60 fps each frame moves about 10% of
            // the way toward the new reading.
            if (Time.time - lastSeenAt < 0.5f && Time.deltaTime > 0f)
                // the ground speed, smoothed so it doesn't jitter
                moving = Vector3.Lerp(moving, (point - lastChest) / Time.deltaTime, 1f - Mathf.Exp(-Time.deltaTime * 6f));
            lastChest = lastSeen = point;
            lastSeenAt = Time.time;
        }
        else if (mode != Mode.Leave)
        {
            // No new targets are picked up while leaving.
            var seen = sight.Look(eyes, body.LookForward, false);
            if (seen.Count > 0)
            {
                // Only a lock from nothing counts as fresh. Switching straight to another visible
                // player keeps the shout state and the existing burst timer.
                bool fresh = !target;
                target = seen[0];
                seeing = true;
                lastChest = lastSeen = Chest(target);
                moving = Vector3.zero;
                lastSeenAt = Time.time;
                gun.Aim = lastSeen;
                trail.Clear();
                if (fresh)
                {
                    shoutedThisLock = false;
                    // Max, so a longer wait already set, such as the one after a stun, isn't
                    // shortened.
                    nextBurst = Mathf.Max(nextBurst, Time.time + 0.8f);   // it needs a moment to point at them
                    Say("combat");
                    nextCombatLine = Time.time + Random.Range(8f, 14f);
                }
                Log($"spotted {target.playerName}, {Vector3.Distance(eyes, lastSeen):0} m");
            }
        }

        // Keeps engaging, even out of sight or range, while a beam is held, or while a burst is
        // under way or about to fire and the target was seen in the last 1.5 s. A started burst
        // therefore finishes rather than being cut off by a brief loss of sight.
        if (Time.time < beamUntil || ((shotsLeft > 0 || burstAt >= 0f || Time.time < beamUntil)
            && target && Time.time - lastSeenAt < 1.5f))
            Engage(seeing);
        else if (seeing && Vector3.Distance(eyes, lastSeen) <= gunRange)
            Engage(seeing);
        else if (target && Time.time - lastSeenAt < Plugin.SearchSeconds.Value)
        {
            CeaseFire();
            Pursue(seeing);
        }
        else if (mode == Mode.Leave || SemiFunc.EnemyForceLeave(enemy))
        {
            CeaseFire();
            Unlock();
            Leave();
        }
        else if (noise.HasValue)
        {
            CeaseFire();
            Unlock();
            Investigate();
        }
        else
        {
            CeaseFire();
            Unlock();
            Patrol();
        }

        // What the others see of it, every frame.

        body.Locked = target;                    // eye glow
        looking = target && seeing;              // everyone else's view of the neck
        lookAt = looking ? PlayerEyes(target!) : Vector3.zero;
        body.LookAt = looking ? lookAt : null;
        Turn();
    }

    /// <summary>Close enough to stop, and the gun does the work.</summary>
    void Engage(bool seeing)
    {
        mode = Mode.Engage;
        noise = null;
        gun.Busy = true;

        if (Time.time < beamUntil)              // holding the beam: everything else aside
        {
            Engaged();
            return;
        }

        // The gun's sights are on a slowly-updating copy of the target's
        // position (see Delayed), plus however fast we think they're moving.
        Vector3 aimPoint = Delayed(seeing ? Chest(target!) : Believed());
        float track = Plugin.TrackSpeed.Value;
        // The sights move faster the further behind they are. Example: TrackSpeed 2 and a 2 m gap
        // give a blend of 0.5, so 5 m/s. A gap of 1 m or less gives 2, and 3 m or more gives 8. If
        // TrackSpeed is above 8, it is used throughout.
        float follow = Mathf.Lerp(track, Mathf.Max(track, CatchUpSpeed),
            Mathf.InverseLerp(1f, 3f, Vector3.Distance(gun.Aim, aimPoint)));
        gun.Aim = Vector3.MoveTowards(gun.Aim, aimPoint, follow * Time.deltaTime);
        Face(gun.Aim);

        if (burstAt >= 0f)                        // about to point its sights and fire
        {
            Stop();
            if (Time.time >= burstAt && OnTarget())
            {
                burstAt = -1f;
                if (beamNext)
                {
                    Vector3 dir = (gun.Aim - body.GunTip).normalized;
                    // The beam lasts at least 0.2 s, whatever the setting.
                    float beam = Mathf.Max(0.2f, Plugin.BeamSeconds.Value);
                    // The beam window covers the charge as well as the beam. The next burst waits
                    // out both plus the cooldown. Example: 0.5 s charge, 1.5 s beam and 2 s
                    // cooldown put the next burst 4 s from now.
                    beamUntil = Time.time + BeamCharge + beam;
                    nextBurst = beamUntil + Plugin.BurstCooldown.Value;
                    // Keeps the aim point at least 2 m out along the beam direction from the gun
                    // tip.
                    gun.Aim = body.GunTip + dir * Mathf.Max(2f, Vector3.Distance(body.GunTip, gun.Aim));
                    Send(nameof(BeamRPC), dir, BeamCharge, beam);
                    Log($"beam at {target!.playerName}");
                    return;
                }
                // At least one shot per burst, even if the setting is zero or negative.
                shotsLeft = Mathf.Max(1, Plugin.BurstShots.Value);
                // The first shot of the burst may go on the next frame it is on target.
                nextShot = Time.time;
            }
            return;
        }
        if (shotsLeft > 0)            // mid-burst, no matter what happened since - a burst isn't cancellable
        {
            Stop();
            if (Time.time >= nextShot && OnTarget())
            {
                Shoot();
                shotsLeft--;
                // The 0.05 s floor caps the fire rate at 20 shots per second.
                nextShot = Time.time + Mathf.Max(0.05f, Plugin.ShotInterval.Value);
                if (shotsLeft == 0)
                    nextBurst = Time.time + Plugin.BurstCooldown.Value;
            }
            return;
        }

        if (Time.time >= nextBurst && seeing)
        {
            Stop();
            // Now and then it shoots a beam instead.
            beamNext = Random.value < Plugin.BeamChance.Value;
            // Some say what they're about to do, and lead the burst by the voice.
            bool voiceIt = (!shoutedThisLock || Random.value < 0.45f)
                && Sfx.Count("exterminate") > 0 && Time.time >= voiceUntil;
            if (voiceIt)
            {
                shoutedThisLock = true;
                float spoken = Say("exterminate", force: true);
                // Fires at 80% of the way through the line, and never sooner than 0.3 s. Example:
                // a 2 s line fires 1.6 s in.
                burstAt = Time.time + Mathf.Max(0.3f, spoken * 0.8f);
                Log($"exterminating {target!.playerName} ({(beamNext ? "beam" : "burst")}), {Vector3.Distance(body.Eyes, lastSeen):0} m");
            }
            else
            {
                burstAt = Time.time + 0.25f;
                Log($"{(beamNext ? "beam" : "burst")} at {target!.playerName}");
            }
            return;
        }

        // And muttering to itself while it plans.
        if (Time.time >= nextCombatLine && Time.time >= voiceUntil)
        {
            Say("combat");
            nextCombatLine = Time.time + Random.Range(9f, 16f);
        }

        // Out of range: creep in to the firing point and hold there, so it
        // doesn't sit at the stop/go line twitching.
        float distance = Vector3.Distance(body.Eyes, lastSeen);
        // Distance is measured to the last seen chest, but it walks toward the player's feet
        // position.
        if (distance > Plugin.StopDistance.Value)
            GoTo(target!.transform.position, Plugin.Speed.Value);
        else
            Stop();
    }

    bool OnTarget()
    {
        Vector3 want = gun.Aim - body.GunTip;
        want.y = 0f;
        Vector3 have = body.TopForward;
        have.y = 0f;
        // Compares headings only on the horizontal plane, with 35° of slack. When the aim is
        // within 0.1 m of the tip horizontally there is no usable angle, so it counts as on
        // target.
        return want.sqrMagnitude < 0.01f || Vector3.Angle(have, want) < 35f;
    }

    /// <summary>The gun, the noise, and the report of it - exactly once per shot.</summary>
    void Shoot()
    {
        // Scatters each shot by up to 0.12 m around the aim point.
        Vector3 aimPoint = gun.Aim + Random.insideUnitSphere * Spread;
        bool struck = gun.Trace(aimPoint, out Vector3 end, out Vector3 surface, out Collider hit);
        gun.Damage(hit, end);
        Send(nameof(ShotRPC), end, struck, surface);
    }

    /// <summary>Close enough that it's no longer going there: stop, and keep facing the chest.</summary>
    void Engaged()
    {
        Stop();
        Face(gun.Aim);
    }

    /// <summary>Stop shooting: let the gun power down, and forget anything that was about to come of it.</summary>
    void CeaseFire()
    {
        shotsLeft = 0;
        burstAt = -1f;
        if (Time.time < beamUntil)
        {
            beamUntil = -1f;
            Send(nameof(BeamStopRPC));
        }
        gun.Busy = false;
    }

    void Unlock()
    {
        target = null;
        shoutedThisLock = false;
        CeaseFire();
    }

    /// <summary>
    /// Where the gun is pointed now is where the target WAS a little while
    /// ago.
    /// </summary>
    Vector3 Delayed(Vector3 now)
    {
        trail.Enqueue((Time.time, now));
        float cutoff = Time.time - Plugin.ReactionTime.Value;
        // Keep one stale entry as the "latest at or before cutoff" anchor.
        while (trail.Count > 1 && trail.Peek().time < cutoff)
            trail.Dequeue();
        return trail.Peek().pos;
    }

    /// <summary>Where they MIGHT be now, rather than where we saw them.</summary>
    Vector3 Believed()
    {
        // Guesses at most 1 s ahead, at no more than 3 m/s, and only horizontally, so the guess is
        // never more than 3 m from lastSeen. Example: moving at 4 m/s and unseen for 2 s puts the
        // guess 3 m ahead.
        float since = Mathf.Min(Time.time - lastSeenAt, 1f);
        Vector3 speed = Vector3.ClampMagnitude(new Vector3(moving.x, 0f, moving.z), 3f);
        return lastSeen + speed * since;
    }

    /// <summary>Go to where we last saw them, then hang about, then give up.</summary>
    void Pursue(bool seeing)
    {
        if (mode != Mode.Pursue)
        {
            lookAroundUntil = 0f;
            hasGoal = false;
            if (!seeing)
                Log($"lost {target!.playerName}; going to where he last saw them");
        }
        mode = Mode.Pursue;

        // And muttering to itself while it's on the chase.
        if (Time.time >= nextCombatLine && Time.time >= voiceUntil)
        {
            Say("combat");
            nextCombatLine = Time.time + Random.Range(10f, 18f);
        }

        if (seeing)
        {
            GoTo(target!.transform.position, Plugin.Speed.Value);
            return;
        }
        if (!Arrived(1.0f) && !Stuck())
        {
            GoTo(lastSeen, Plugin.Speed.Value);
            return;
        }
        Stop();
        if (lookAroundUntil == 0f)
            lookAroundUntil = Time.time + 6f;
        // Turns at 50° a second for the 6 s, about 300° in all, before giving up.
        facing *= Quaternion.Euler(0f, 50f * Time.deltaTime, 0f);
        if (Time.time > lookAroundUntil)
        {
            Log($"gave up on {target!.playerName}");
            Unlock();
            hasGoal = false;
            // And straight back to the beeping - there's nothing to chase now,
            // so the next unprovoked phrase should come quickly, not a minute later.
            nextChatter = Mathf.Min(nextChatter, Time.time + 2f);
        }
    }

    void Investigate()
    {
        if (mode != Mode.Investigate)
            hasGoal = false;
        mode = Mode.Investigate;
        GoTo(noise!.Value, Plugin.Speed.Value * 0.85f);
        // The arrival radius of 1.5 gives 2 m. Once reached, or stuck, the noise is forgotten and
        // the next frame falls back to patrol.
        if (Arrived(1.5f) || Stuck())
        {
            noise = null;
            hasGoal = false;
        }
    }

    void Patrol()
    {
        if (mode != Mode.Patrol)
            hasGoal = false;
        mode = Mode.Patrol;

        Chatter();

        if (SemiFunc.EnemySpawnIdlePause())
        {
            Stop();
            return;
        }

        float cruise = Plugin.Speed.Value * 0.67f;

        if (hasGoal && !Arrived(1.5f) && !Stuck())
        {
            GoTo(goal, cruise);
            return;
        }

        // A room- and site-point to wander to. Truck points are left out.
        List<LevelPoint> spots = (SemiFunc.LevelPointsGetAll() ?? new List<LevelPoint>())
            .Where(p => p && !p.Truck).ToList();
        // With no level points it stops choosing goals until some exist.
        if (spots.Count == 0)
            return;

        Vector3 pick;
        if (Time.time >= tipOffAt && Nearest() is { } nearest)
        {
            // Now and then it makes for where someone is, and the beeping goes
            // with it - a warning that it's coming.
            tipOffAt = Time.time + Plugin.TipOffSeconds.Value;
            // Picks one of the four level points nearest that player at random, or from fewer if
            // there are fewer points.
            pick = spots.OrderBy(p => (p.transform.position - nearest.transform.position).sqrMagnitude)
                        .Take(4).OrderBy(_ => Random.value).First().transform.position;
            Log($"drifting toward {nearest.playerName}'s area");
        }
        else
        {
            pick = spots[Random.Range(0, spots.Count)].transform.position;
        }
        // Clearing first makes GoTo take the new point even if it is within 0.5 m of the old goal.
        hasGoal = false;
        GoTo(pick, cruise);
    }

    /// <summary>
    /// The beeping that gives the game away. Only when nothing else is going on,
    /// and not on a fixed beat.
    /// </summary>
    void Chatter()
    {
        float every = Plugin.ChatterSeconds.Value;
        if (every <= 0f || Time.time < nextChatter || Time.time < voiceUntil)
            return;
        // Jitters the interval by ±15%. Example: a 30 s setting gives 25.5–34.5 s. A setting of
        // zero or less turns the idle beeping off.
        nextChatter = Time.time + every * Random.Range(0.85f, 1.15f);
        Say("idle");
    }

    void Leave()
    {
        if (mode != Mode.Leave)
        {
            // Prefers a point 30–50 m from the players, and falls back to the point furthest from
            // them. The leave is capped at 25 s.
            LevelPoint? through = SemiFunc.LevelPointGetPlayerDistance(transform.position, 30f, 50f, false)
                ?? SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
            // With no point to leave through, it patrols this frame and tries again on the next.
            if (!through)
            {
                Patrol();                // nowhere to go to
                return;
            }
            mode = Mode.Leave;
            hasGoal = false;
            noise = null;
            leaveUntil = Time.time + 25f;
            SemiFunc.EnemyLeaveStart(enemy);
            GoTo(through.transform.position, Plugin.Speed.Value);
            Log("leaving");
            return;
        }
        // Goal was set by the first GoTo when the leave began.
        GoTo(goal, Plugin.Speed.Value);
        if (Arrived(1.5f) || Stuck() || Time.time > leaveUntil)
        {
            mode = Mode.Patrol;
            hasGoal = false;
        }
    }

    // --- moving and facing --------------------------------------------------

    void GoTo(Vector3 destination, float moveSpeed)
    {
        speed = moveSpeed;
        // Only re-ask the navmesh when the target has actually moved - telling
        // it "the same place" on every frame makes the agent hunt back and
        // forth across the last corner.
        if (!hasGoal || Flat(goal - destination).magnitude > 0.5f)
        {
            goal = destination;
            hasGoal = true;
            // A new goal starts the stuck timer afresh.
            enemy.Rigidbody.notMovingTimer = 0f;
        }
        enemy.NavMeshAgent.SetDestination(goal);
        enemy.NavMeshAgent.OverrideAgent(speed, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
    }

    void Stop()
    {
        speed = 0f;
        enemy.NavMeshAgent.ResetPath();
    }

    /// <summary>
    /// Horizontal distance only, with 0.5 m of slack on top. Arrived(1.5f) means within 2 m, at any
    /// height.
    /// </summary>
    bool Arrived(float within) => hasGoal && Flat(transform.position - goal).magnitude < within + 0.5f;

    /// <summary>It's been asked to go somewhere and hasn't moved for a while.</summary>
    bool Stuck() => hasGoal && speed > 0f && enemy.Rigidbody.notMovingTimer > 3f;

    void Face(Vector3 point)
    {
        Vector3 direction = Flat(point - transform.position);
        if (direction.sqrMagnitude > 0.01f)
            facing = Quaternion.LookRotation(direction);
    }

    void Turn()
    {
        Vector3 going = Flat(enemy.NavMeshAgent.AgentVelocity);
        // Engaged, it faces what it's shooting at.
        if (mode != Mode.Engage && going.sqrMagnitude > 0.04f)
            facing = Quaternion.LookRotation(going);
        // Turns at no more than 90° a second.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, 90f * Time.deltaTime);
    }

    // --- the voice ----------------------------------------------------------

    /// <summary>Host-side say: runs locally and tells everyone else to do it too.</summary>
    /// <returns>The line's length in seconds, so a caller can lead things by it.</returns>
    float Say(string set, bool force = false)
    {
        // Forced lines talk over the current one and restart the quiet period.
        if (!force && Time.time < voiceUntil)
            return 0f;
        int i = Sfx.Pick(set);
        AudioClip? line = Sfx.Get(set, i);
        if (!line)
            return 0f;
        // Leaves a 0.4 s gap after each line before an unforced one may start.
        voiceUntil = Time.time + line.length + 0.4f;   // it doesn't talk over itself
        Send(nameof(SayRPC), set, i);
        return line.length;
    }

    /// <summary>
    /// Everyone else only simulates and displays the host's decisions.
    /// Alone, it just runs locally.
    /// </summary>
    void Send(string rpc, params object[] args)
    {
        if (SemiFunc.IsMultiplayer())
            view.RPC(rpc, RpcTarget.All, args);
        else switch (rpc)
        {
            // Each cast must match the argument order of the matching RPC.
            case nameof(SayRPC): SayRPC((string)args[0], (int)args[1]); break;
            case nameof(ShotRPC): ShotRPC((Vector3)args[0], (bool)args[1], (Vector3)args[2]); break;
            case nameof(BeamRPC): BeamRPC((Vector3)args[0], (float)args[1], (float)args[2]); break;
            case nameof(BeamStopRPC): BeamStopRPC(); break;
            case nameof(ShockRPC): ShockRPC((int)args[0], (float)args[1]); break;
        }
    }

    [PunRPC]
    void BeamRPC(Vector3 dir, float charge, float seconds, PhotonMessageInfo info = default)
    { if (SemiFunc.MasterOnlyRPC(info)) gun.Beam(dir, charge, seconds); }

    [PunRPC]
    void BeamStopRPC(PhotonMessageInfo info = default)
    { if (SemiFunc.MasterOnlyRPC(info)) gun.CancelBeam(); }

    /// <summary>A shocked player gets the shock on theirs alone.</summary>
    [PunRPC]
    void ShockRPC(int playerView, float seconds, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        PhotonView? view = SemiFunc.IsMultiplayer() ? PhotonView.Find(playerView) : null;
        PlayerAvatar? player = view ? view.GetComponent<PlayerAvatar>()
            : PlayerAvatar.instance;        // single player: nobody's view to find
        Shock.Start(player!, seconds);
    }

    [PunRPC]
    void SayRPC(string set, int index, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info))
            body.Say(Sfx.Get(set, index), set == "exterminate");
    }

    [PunRPC]
    void ShotRPC(Vector3 end, bool struck, Vector3 surface, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info))
            gun.Bolt(end, struck, surface);
    }

    // --- what the others need to see ----------------------------------------

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        // The read order must match the write order exactly: bool, Vector3, bool, bool, Vector3.
        if (stream.IsWriting)
        {
            stream.SendNext(looking);
            stream.SendNext(lookAt);
            stream.SendNext(body.Locked);
            stream.SendNext(gun.Busy);
            stream.SendNext(gun.Aim);
        }
        else if (SemiFunc.MasterOnlyRPC(info))
        {
            looking = (bool)stream.ReceiveNext();
            lookAt = (Vector3)stream.ReceiveNext();
            body.Locked = (bool)stream.ReceiveNext();
            gun.Busy = (bool)stream.ReceiveNext();
            gun.Aim = (Vector3)stream.ReceiveNext();
        }
    }

    // --- the debug key ------------------------------------------------------

    /// <summary>
    /// Move the existing dalek to the spot, spawning it first if it's off,
    /// or make one there if there isn't one.
    /// </summary>
    internal static void DebugSpawn(Vector3 spot, Quaternion facing)
    {
        EnemyParent? existing = Shell.All().FirstOrDefault();
        // Set before spawning or moving, so the OnSpawn that follows logs it as a debug spawn. It
        // is cleared there.
        debugPending = !existing || !existing.Spawned;    // off, or a new one
        if (!existing)
        {
            Plugin.Log.LogInfo(REPOLib.Modules.Enemies.SpawnEnemy(Shell.Setup, spot, facing, false)?.Count > 0
                ? $"debug: spawned at {spot}" : "debug: spawn failed");
            return;
        }
        if (!existing.Spawned)
            existing.Spawn();
        existing.Enemy.EnemyTeleported(spot);
        Plugin.Log.LogInfo($"debug: moved to {spot}");
    }

    internal static void DebugDespawn()
    {
        foreach (var parent in Shell.All().Where(p => p.Spawned))
        {
            parent.Despawn();
            Plugin.Log.LogInfo("debug: despawned");
        }
    }

    // --- bits and pieces ----------------------------------------------------

    PlayerAvatar? Nearest()
        => World.Targets().OrderBy(p => (p.transform.position - transform.position).sqrMagnitude).FirstOrDefault();

    void Log(string text) => Plugin.Debug($"dalek #{body.Id}: {text}");
    static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    internal static Vector3 Chest(PlayerAvatar player)
    {
        if (player.isTumbling && player.tumble)
            return player.tumble.transform.position;
        // Aims lower for crouching (0.6 m) and crawling (0.3 m) than standing (1.1 m). A tumbling
        // player is aimed at the tumble body instead.
        return player.transform.position
            + Vector3.up * (player.isCrawling ? 0.3f : player.isCrouching ? 0.6f : 1.1f);
    }

    internal static Vector3 PlayerEyes(PlayerAvatar player)
    {
        if (player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform)
            return player.PlayerVisionTarget.VisionTransform.position;
        return player.transform.position + Vector3.up * 1.5f;
    }
}
