// Stand-in for Unity's Transform (Unity is not available here): the hierarchy, with local and world
// position, rotation and scale worked out through the parents.
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Unlike Unity, world position, rotation and scale are never cached but recomputed up the parent
/// chain on every read, and reparenting also moves the object in or out of the engine's root list
/// and reports any change in its active state.
/// </summary>
public sealed class Transform : Component
{
    internal readonly List<Transform> children = [];
    Transform above;
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent => above;

    public Vector3 position
    {
        get => above == null ? localPosition : above.TransformPoint(localPosition);
        set => localPosition = above == null ? value : above.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => above == null ? localRotation : above.rotation * localRotation;
        set => localRotation = above == null ? value : Quaternion.Inverse(above.rotation) * value;
    }

    public Vector3 lossyScale => above == null ? localScale : Vector3.Scale(above.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;

    public void SetPositionAndRotation(Vector3 p, Quaternion r)
    {
        position = p;
        rotation = r;
    }

    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
    public Vector3 InverseTransformPoint(Vector3 p) => Divide(Quaternion.Inverse(rotation) * (p - position), lossyScale);
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    static Vector3 Divide(Vector3 v, Vector3 s) => new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == above && p != null) return;
        bool was = gameObject.activeInHierarchy;
        Vector3 at = position;
        Quaternion turned = rotation;
        Vector3 scale = lossyScale;
        above?.children.Remove(this);
        Engine.Roots.Remove(gameObject);
        above = p;
        if (p == null) Engine.Roots.Add(gameObject);
        else p.children.Add(this);
        if (worldPositionStays)
        {
            rotation = turned;
            position = at;
            localScale = above == null ? scale : Divide(scale, above.lossyScale);
        }
        Engine.Changed(gameObject, was);
    }

    /// <summary>A child by name, or a path of names separated by '/'.</summary>
    public Transform Find(string path)
    {
        Transform at = this;
        foreach (string part in path.Split('/'))
        {
            at = at.children.Find(c => c.name == part);
            if (at == null) return null;
        }
        return at;
    }

    public bool IsChildOf(Transform other)
    {
        for (Transform t = this; t != null; t = t.above)
            if (t == other) return true;
        return false;
    }
}
