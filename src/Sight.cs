using System.Collections.Generic;
using UnityEngine;

namespace Dalek;

/// <summary>
/// The Dalek's own eyes: raycast line-of-sight checks against players, run every quarter second.
/// </summary>
internal sealed class Sight(Transform self)
{
    private const float Tick = 0.25f;
    private const float CloseStanding = 3.5f;
    private const float CloseCrouched = 2f;
    private const float DotStanding = 0.4f;
    private const float DotCrouch = 0.6f;
    private const float DotCrawl = 0.9f;
    private const int ChecksStanding = 4;
    private const int ChecksCrouch = 10;
    private const int ChecksCrawl = 20;
    private const float HeldRange = 10f;
    private const float HeldDot = 0.4f;

    private float timer;
    private float lastCheck;
    private int mask;
    private readonly Dictionary<PlayerAvatar, int> runs = [];
    private readonly HashSet<PlayerAvatar> holding = [];
    private readonly List<PlayerAvatar> noticed = [];

    /// <summary>
    /// The players noticed this tick, nearest first. A player must stay seen for several ticks in a row —
    /// more when crouching, most when crawling — unless they are close; one holding something in view always counts as seen.
    /// </summary>
    internal List<PlayerAvatar> Look(Vector3 eyes, Vector3 forward, bool lookingUnder = false)
    {
        // The same list is returned every call and cleared on the next, so callers must not keep
        // it.
        noticed.Clear();
        timer -= Time.deltaTime;
        if (timer > 0f)
        {
            return noticed;
        }
        timer = Tick;

        // A long gap between looks starts every run over.
        if (Time.time - lastCheck > 3f)
        {
            runs.Clear();
        }
        lastCheck = Time.time;

        List<PlayerAvatar> players = World.Targets();
        if (players.Count == 0)
        {
            // With nobody to look at, every run is reset.
            runs.Clear();
            return noticed;
        }
        // A mask of 0 means it hasn't been fetched yet.
        if (mask == 0)
        {
            mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
        }

        HeldInView(eyes, forward);

        foreach (PlayerAvatar player in players)
        {
            runs.TryGetValue(player, out int run);
            bool sighted = Check(player, eyes, forward, lookingUnder, ref run, out bool notice);
            // A tick without a sighting resets the run to 0. A close sighting sets it to 4 first,
            // so it becomes 5.
            runs[player] = sighted ? run + 1 : 0;
            if (notice)
            {
                noticed.Add(player);
            }
        }
        // Sorted by squared distance from the eyes to each player's root, not to their vision
        // point.
        noticed.Sort((a, b) => (a.transform.position - eyes).sqrMagnitude.CompareTo((b.transform.position - eyes).sqrMagnitude));
        return noticed;
    }

    /// <summary>
    /// Whether a player is seen this tick: in range, in clear view and inside the cone for their stance.
    /// A player holding something in view skips the range, view and cone tests.
    /// </summary>
    private bool Check(PlayerAvatar player, Vector3 eyes, Vector3 forward, bool lookingUnder, ref int run, out bool notice)
    {
        notice = false;
        if (!player.PlayerVisionTarget || !player.PlayerVisionTarget.VisionTransform)
        {
            return false;
        }
        bool hands = holding.Contains(player);
        Vector3 toEye = player.PlayerVisionTarget.VisionTransform.position - eyes;
        float dist = toEye.magnitude;
        float range = Mathf.Max(1f, Plugin.VisionRange.Value);
        if (!hands && dist > range)
        {
            return false;
        }
        // Looking under turns off stance, so crouchers and crawlers are judged as standing. A
        // tumbling player counts as lowered but not crawling.
        bool crawling = player.isCrawling && !player.isTumbling && !lookingUnder;
        bool lowering = (player.isCrouching || player.isCrawling || player.isTumbling) && !lookingUnder;
        bool clear = ClearView(player, eyes, toEye, range);
        if (!hands && !clear)
        {
            return false;
        }
        // Close needs a clear view even for a player holding something.
        bool close = clear && dist <= (lowering ? CloseCrouched : CloseStanding);
        if (close)
        {
            run = 4;
        }
        float cone = crawling ? DotCrawl : lowering ? DotCrouch : DotStanding;
        // Cones as dot products: 0.4 is about 66° off axis, 0.6 about 53° and 0.9 about 26°. The
        // 0.001 floor avoids dividing by zero.
        bool turned = Vector3.Dot(forward, toEye / Mathf.Max(dist, 0.001f)) >= cone;
        if (!hands && !turned && !close)
        {
            return false;
        }
        int checks = crawling ? ChecksCrawl : lowering ? ChecksCrouch : ChecksStanding;
        // Run counts earlier sightings, so at 0.25 s ticks a standing player is noticed on the 5th
        // tick in a row, 1 s after the first. A croucher takes 2.5 s and a crawler 5 s.
        notice = close || run >= checks;
        return true;
    }

    /// <summary>Whether a player is within range and in clear view of the eyes.</summary>
    internal bool Visible(PlayerAvatar player, Vector3 eyes, float range)
    {
        if (!player || !player.PlayerVisionTarget || !player.PlayerVisionTarget.VisionTransform)
        {
            return false;
        }
        if (mask == 0)
        {
            mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
        }
        Vector3 to = player.PlayerVisionTarget.VisionTransform.position - eyes;
        return to.magnitude <= range && ClearView(player, eyes, to, range);
    }

    /// <summary>
    /// A ray from the eyes towards the player: the nearest hit that isn't ignored must belong to that
    /// player, or be tagged as a player when it belongs to nobody.
    /// </summary>
    private bool ClearView(PlayerAvatar player, Vector3 eyes, Vector3 to, float range)
    {
        Transform? hit = null;
        float nearest = float.MaxValue;
        // The ray reaches at least half a metre past the target, so the player's own collider can
        // be hit. Trigger colliders are ignored.
        foreach (RaycastHit ray in Physics.RaycastAll(eyes, to, Mathf.Max(range, to.magnitude + 0.5f), mask, QueryTriggerInteraction.Ignore))
        {
            // The nearest hit is tracked by hand, since RaycastAll's hits come in no set order.
            if (ray.distance < nearest && !Ignored(ray.transform))
            {
                nearest = ray.distance;
                hit = ray.transform;
            }
        }
        if (!hit)
        {
            return false;
        }
        PlayerAvatar? owner = Owner(hit);
        // A hit that belongs to no player counts only if it is tagged as one.
        return owner ? owner == player : hit.CompareTag("Player");
    }

    /// <summary>
    /// Collects the players holding an object that is near, in front of the eyes and not hidden behind anything else.
    /// </summary>
    private void HeldInView(Vector3 eyes, Vector3 forward)
    {
        holding.Clear();
        foreach (Collider hit in Physics.OverlapSphere(eyes, HeldRange, SemiFunc.LayerMaskGetPhysGrabObject()))
        {
            if (!hit.CompareTag("Phys Grab Object"))
            {
                continue;
            }
            PhysGrabObject? thing = hit.GetComponentInParent<PhysGrabObject>();
            // Only the first grabber counts as holding.
            if (!thing || thing.playerGrabbing.Count == 0 || !thing.playerGrabbing[0])
            {
                continue;
            }
            PlayerAvatar held = thing.playerGrabbing[0].playerAvatar;
            Vector3 toThing = thing.centerPoint - eyes;
            // Only what is in front of the eyes counts.
            if (!held || holding.Contains(held) || Vector3.Dot(forward, toThing.normalized) < HeldDot)
            {
                continue;
            }
            // Anything but the held object itself in between blocks the view.
            bool blocked = false;
            foreach (RaycastHit block in Physics.RaycastAll(eyes, toThing, toThing.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                // Ignored hits and the held object's own colliders don't block the view.
                if (!Ignored(block.transform) && block.transform.GetComponentInParent<PhysGrabObject>() != thing)
                {
                    blocked = true;
                    break;
                }
            }
            if (!blocked)
            {
                holding.Add(held);
            }
        }
    }

    /// <summary>The Dalek's own parts and enemies don't count as a wall.</summary>
    private bool Ignored(Transform hit) =>
        hit.IsChildOf(self) || hit.CompareTag("Enemy") || hit.GetComponentInParent<EnemyRigidbody>();

    /// <summary>Whose vision hit this is: ragdoll owns the visual collider and PlayerController the movement one.</summary>
    internal static PlayerAvatar? Owner(Transform hit)
    {
        // The ragdoll is checked first, so a tumbling player's hit resolves through it.
        PlayerTumble? tumble = hit.GetComponentInParent<PlayerTumble>();
        if (tumble)
        {
            return tumble.playerAvatar;
        }
        PlayerAvatar? avatar = hit.GetComponentInParent<PlayerAvatar>();
        if (avatar)
        {
            return avatar;
        }
        PlayerController? controller = hit.GetComponentInParent<PlayerController>();
        return controller ? controller.playerAvatarScript : null;
    }
}
