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

    /// <summary>A layer's number by name, -1 when there is none. A host names its layers with AddLayer.</summary>
    public static int NameToLayer(string name) => names.IndexOf(name);
    public static string LayerToName(int layer) => layer >= 0 && layer < names.Count ? names[layer] : "";
    public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);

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
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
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
    public bool isKinematic;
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
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => [];

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => [];
}
