// Stand-in for Unity's physics (Unity is not available here): colliders, rigidbodies, layers and the
// scene queries that the plug-in makes.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct LayerMask
{
    static readonly List<string> names = ["Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI"];
    public int value;

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new() { value = value };

    /// <summary>For a host: gives a layer name the next free number.</summary>
    public static int AddLayer(string name)
    {
        if (!names.Contains(name)) names.Add(name);
        return names.IndexOf(name);
    }
}

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;
}

public sealed class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f;
    public int direction = 1;
}

public sealed class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;
}

public sealed class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
}

public sealed class Rigidbody : Component
{
    public float mass = 1f;
    public Vector3 velocity, angularVelocity;
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Transform transform => collider ? collider.transform : null;
}

public static class Physics
{
    /// <summary>
    /// Every collider that the ray enters within its reach, on an active object and a layer in the mask, in no set
    /// order. A ray that starts inside a collider does not hit it. Triggers are hit unless told to ignore them.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 dir = direction.normalized;
        if (dir == Vector3.zero) return [];
        var hits = new List<RaycastHit>();
        foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
        {
            float t = 0f;
            Vector3 normal = Vector3.zero;
            bool entered = c is BoxCollider box ? EnterBox(box, origin, dir, out t, out normal)
                : Shape(c, out Vector3 a, out Vector3 b, out float r) && EnterCapsule(a, b, r, origin, dir, out t, out normal);
            if (entered && t <= maxDistance) hits.Add(new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = c });
        }
        return [.. hits];
    }

    /// <summary>The colliders on an active object and a layer in the mask that reach within the radius of a point.</summary>
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        [.. Colliders(layerMask, queryTriggerInteraction).Where(c => (Closest(c, position) - position).sqrMagnitude <= radius * radius)];

    static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
        Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

    // A capsule or sphere as a segment swept by a radius, in world space: the radius scales with the largest
    // scale across the axis, the capsule's height with the scale along it.
    static bool Shape(Collider c, out Vector3 a, out Vector3 b, out float r)
    {
        Vector3 s = c.transform.lossyScale;
        float[] k = [Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)];
        a = b = Vector3.zero;
        r = 0f;
        if (c is SphereCollider sphere)
        {
            a = b = c.transform.TransformPoint(sphere.center);
            r = sphere.radius * k.Max();
            return true;
        }
        if (c is not CapsuleCollider capsule) return false;
        int d = capsule.direction;
        r = capsule.radius * Mathf.Max(k[(d + 1) % 3], k[(d + 2) % 3]);
        Vector3 axis = c.transform.rotation * (d == 0 ? Vector3.right : d == 2 ? Vector3.forward : Vector3.up);
        float half = Mathf.Max(0f, capsule.height * k[d] / 2f - r);
        Vector3 mid = c.transform.TransformPoint(capsule.center);
        a = mid - axis * half;
        b = mid + axis * half;
        return true;
    }

    static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        return ab.sqrMagnitude == 0f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
    }

    static Vector3 Closest(Collider c, Vector3 p)
    {
        if (c is BoxCollider box)
        {
            Vector3 local = c.transform.InverseTransformPoint(p) - box.center, h = box.size / 2f;
            local = new(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return c.transform.TransformPoint(box.center + local);
        }
        if (!Shape(c, out Vector3 a, out Vector3 b, out float r)) return new Vector3(float.MaxValue, 0f, 0f);
        Vector3 s = OnSegment(a, b, p);
        return s + Vector3.ClampMagnitude(p - s, r);
    }

    // The nearest entry of a ray into a capsule: its side, or either end's sphere.
    static bool EnterCapsule(Vector3 a, Vector3 b, float r, Vector3 o, Vector3 d, out float t, out Vector3 normal)
    {
        t = float.MaxValue;
        normal = Vector3.zero;
        if ((o - OnSegment(a, b, o)).sqrMagnitude < r * r) return false;
        Vector3 ab = b - a;
        float length = ab.magnitude;
        if (length > 0f)
        {
            Vector3 w = ab / length, from = o - a, across = from - w * Vector3.Dot(from, w), drift = d - w * Vector3.Dot(d, w);
            float qa = drift.sqrMagnitude, qb = Vector3.Dot(across, drift), disc = qb * qb - qa * (across.sqrMagnitude - r * r);
            if (qa > 1e-9f && disc >= 0f)
            {
                float s = (-qb - Mathf.Sqrt(disc)) / qa, along = Vector3.Dot(from + d * s, w);
                if (s >= 0f && along >= 0f && along <= length) { t = s; normal = (across + drift * s) / r; }
            }
        }
        foreach (Vector3 end in new[] { a, b })
        {
            Vector3 from = o - end;
            float qb = Vector3.Dot(from, d), disc = qb * qb - from.sqrMagnitude + r * r, s = -qb - Mathf.Sqrt(Mathf.Max(0f, disc));
            if (disc >= 0f && s >= 0f && s < t) { t = s; normal = (from + d * s) / r; }
        }
        return t < float.MaxValue;
    }

    // Slabs in the box's own space, where a unit of the ray's distance is the same as in the world.
    static bool EnterBox(BoxCollider box, Vector3 o, Vector3 d, out float t, out Vector3 normal)
    {
        Transform at = box.transform;
        Vector3 start = at.InverseTransformPoint(o), step = at.InverseTransformPoint(o + d) - start, h = box.size / 2f;
        start -= box.center;
        float[] p = [start.x, start.y, start.z], v = [step.x, step.y, step.z], e = [Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z)];
        float near = float.MinValue, far = float.MaxValue;
        int face = 0;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(v[i]) < 1e-9f)
            {
                if (Mathf.Abs(p[i]) > e[i]) near = float.MaxValue;
                continue;
            }
            float t1 = (-e[i] - p[i]) / v[i], t2 = (e[i] - p[i]) / v[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > near) { near = t1; face = i; }
            far = Mathf.Min(far, t2);
        }
        t = near;
        Vector3 side = face == 0 ? Vector3.right : face == 1 ? Vector3.up : Vector3.forward;
        normal = at.rotation * side * -Mathf.Sign(v[face]);
        return near >= 0f && near <= far;
    }
}
