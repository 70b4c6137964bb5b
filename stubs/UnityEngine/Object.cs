// Stand-in for Unity's object model (Unity is not available here): objects with Unity's fake null,
// GameObjects and their Transform hierarchy, components, MonoBehaviour messages by name, coroutines,
// Instantiate as a deep clone, Destroy, and Engine.Step, which runs one frame for a host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

public class Object
{
    internal static readonly List<Object> Live = [];
    internal bool destroyed;
    string objectName = "";
    public HideFlags hideFlags;

    public Object() => Live.Add(this);

    public virtual string name { get => objectName; set => objectName = value; }

    // Unity's fake null: a destroyed object reads as false and equals null.
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => !a && !b || (object)a == b;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
    public override int GetHashCode() => base.GetHashCode();
    public override string ToString() => $"{name} ({GetType().Name})";

    /// <summary>
    /// A component passed as the original fails the cast to GameObject here, whereas Unity clones
    /// that component's whole GameObject and returns the copy of the component.
    /// </summary>
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        T copy = Instantiate(original, null);
        ((GameObject)(object)copy).transform.SetPositionAndRotation(position, rotation);
        return copy;
    }

    // The plug-in and the game instantiate whole GameObjects only.
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        var source = (GameObject)(object)original;
        var map = new Dictionary<Object, Object>();
        GameObject root = Cloner.Tree(source, map);
        root.name = source.name + "(Clone)";
        foreach (var (from, to) in map.ToList())
            if (from is Component c && c is not Transform)
                Cloner.CopyFields(c, (Component)to, map);
        root.transform.SetParent(parent, false);
        if (root.activeInHierarchy) Engine.Wake(root);
        return (T)map[original];
    }

    public static void Destroy(Object obj, float t = 0f)
    {
        if (obj) Engine.Doomed.Add((obj, Time.time + t));
    }

    public static void DestroyImmediate(Object obj)
    {
        if (!obj) return;
        if (obj is GameObject go) go.Kill();
        else if (obj is Component c) c.gameObject.Remove(c);
        else { obj.destroyed = true; Live.Remove(obj); }
    }

    // The stand-in has a single scene, so every object already outlives it.
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        Live.OfType<T>().Where(o => o && (o is GameObject g ? g.activeInHierarchy : o is not Component c || c.gameObject.activeInHierarchy)).ToArray();

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
}

public class ScriptableObject : Object
{
    /// <summary>
    /// No Awake or OnEnable is sent to the new instance, unlike Unity, which calls both on a
    /// ScriptableObject it creates.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = [];
    bool active = true;
    public string tag = "Untagged";
    public int layer;

    public GameObject(string name)
    {
        this.name = name;
        components.Add(new Transform { gameObject = this });
        Engine.Roots.Add(this);
    }

    public Transform transform => (Transform)components[0];
    public bool activeSelf => active;
    public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        bool was = activeInHierarchy;
        active = value;
        Engine.Changed(this, was);
    }

    public bool CompareTag(string t) => tag == t;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        foreach (var need in type.GetCustomAttributes<RequireComponent>(true))
            if (GetComponent(need.type) == null) AddComponent(need.type);
        if (activeInHierarchy) Engine.Wake(c);
        return c;
    }

    public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (Object)(object)c);
    public T[] GetComponents<T>() => components.OfType<T>().Where(c => (Object)(object)c).ToArray();

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Walk(GameObject go)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children.ToList()) Walk(child.gameObject);
        }
        Walk(this);
        return found.ToArray();
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t != null; t = t.parent)
            if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is { } c) return c;
        return default;
    }

    internal void Remove(Component c)
    {
        // A Transform is silently kept, also when it reaches here through Destroy; Unity keeps it
        // too but logs an error telling the caller to destroy the GameObject instead.
        if (c is Transform) return;
        if (c is MonoBehaviour { awoken: true } m)
        {
            Engine.Send(m, "OnDisable", m.isActiveAndEnabled);
            Engine.Send(m, "OnDestroy", true);
        }
        c.destroyed = true;
        components.Remove(c);
        Live.Remove(c);
    }

    internal void Kill()
    {
        if (destroyed) return;
        foreach (Transform child in transform.children.ToList()) child.gameObject.Kill();
        foreach (Component c in components.ToList().AsEnumerable().Reverse()) Remove(c);
        transform.parent?.children.Remove(transform);
        transform.destroyed = destroyed = true;
        Live.Remove(transform);
        Live.Remove(this);
        Engine.Roots.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public bool CompareTag(string t) => gameObject.CompareTag(t);
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent(Type type) : Attribute
{
    public readonly Type type = type;
}

public class Behaviour : Component
{
    bool on = true;

    public bool enabled
    {
        get => on;
        set
        {
            if (on == value) return;
            on = value;
            if (gameObject.activeInHierarchy && this is MonoBehaviour m && m.awoken) Engine.Send(this, value ? "OnEnable" : "OnDisable", true);
        }
    }

    public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var co = new Coroutine(this, routine);
        Engine.Coroutines.Add(co);
        // On an inactive object this first step marks the coroutine done without running any of
        // it, and nothing is reported, whereas Unity logs an error that the coroutine couldn't be
        // started because the object is inactive.
        co.Step();
        return co;
    }
}

/// <summary>Anything a coroutine can wait on until it is done.</summary>
public class AsyncOperation
{
    public virtual bool isDone { get; }
}

public sealed class Coroutine
{
    internal readonly MonoBehaviour owner;
    readonly IEnumerator routine;
    internal bool done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) => (this.owner, this.routine) = (owner, routine);

    // Runs on to the next yield: a yielded operation is waited on until it is done, anything else for a frame.
    internal void Step()
    {
        if (done) return;
        if (!owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
        // Only an unfinished AsyncOperation holds the routine back, so a yielded Coroutine or
        // IEnumerator lets it resume after one frame here, whereas Unity waits until that nested
        // coroutine has finished.
        if (routine.Current is AsyncOperation { isDone: false }) return;
        try { done = !routine.MoveNext(); }
        catch (Exception e) { Engine.Report(e); done = true; }
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float realtimeSinceStartup { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Application
{
    // One per process, so runs side by side don't write the same files.
    public static string temporaryCachePath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-standin-cache", Environment.ProcessId.ToString());
}

public static class Resources
{
    static readonly Dictionary<string, Object> assets = [];

    public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object o) ? o as T : null;

    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o).ToArray();

    /// <summary>For a host: what the game's build would hold at this resource path (null to remove it).</summary>
    public static void Add(string path, Object asset)
    {
        if (asset) assets[path] = asset;
        else assets.Remove(path);
    }
}

/// <summary>The frame loop that Unity runs: a host calls Step once per frame.</summary>
public static class Engine
{
    internal static readonly List<GameObject> Roots = [];
    internal static readonly List<Coroutine> Coroutines = [];
    internal static readonly List<(Object what, float when)> Doomed = [];
    static readonly Dictionary<(Type, string), MethodInfo> methods = [];

    /// <summary>Exceptions thrown from messages and coroutines, which Unity logs and goes on past.</summary>
    public static readonly List<Exception> Errors = [];

    /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, the sound playing on, then the destroys that are due.</summary>
    public static void Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        // Advanced by the simulated frame time rather than by wall-clock time as in Unity, so it
        // always equals Time.time here.
        Time.realtimeSinceStartup += deltaTime;
        Time.frameCount++;
        var live = Behaviours().ToList();
        foreach (var b in live.Where(b => !b.started && b.isActiveAndEnabled)) { b.started = true; Send(b, "Start", true); }
        foreach (var b in live.Where(b => b.started && b.isActiveAndEnabled)) Send(b, "Update", true);
        foreach (var co in Coroutines.ToList()) co.Step();
        Coroutines.RemoveAll(c => c.done);
        foreach (var b in live.Where(b => b.started && b.isActiveAndEnabled)) Send(b, "LateUpdate", true);
        AudioSource.Advance(deltaTime);
        foreach (var doom in Doomed.Where(d => d.when <= Time.time).ToList())
        {
            Doomed.Remove(doom);
            Object.DestroyImmediate(doom.what);
        }
    }

    /// <summary>Destroys every object, lets every key up and restarts the clocks, as a new run of the game would.</summary>
    public static void Reset()
    {
        InputSystem.Keyboard.current.keys.Clear();
        foreach (GameObject go in Roots.ToList()) go.Kill();
        Object.Live.Clear();
        Coroutines.Clear();
        Doomed.Clear();
        Errors.Clear();
        Time.time = Time.deltaTime = Time.realtimeSinceStartup = 0f;
        Time.frameCount = 0;
    }

    static IEnumerable<MonoBehaviour> Behaviours()
    {
        foreach (GameObject root in Roots.ToList())
            foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>())
                yield return b;
    }

    internal static void Report(Exception e)
    {
        Errors.Add(e);
        Console.Error.WriteLine(e);
    }

    internal static void Send(Component target, string message, bool when)
    {
        if (!when || target.destroyed) return;
        var key = (target.GetType(), message);
        if (!methods.TryGetValue(key, out MethodInfo method))
        {
            for (Type t = key.Item1; method == null && t != null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[key] = method;
        }
        // A message method that returns IEnumerator, such as an IEnumerator Start, is invoked and
        // its enumerator dropped, so its body never runs here, unlike Unity, which runs such a
        // Start as a coroutine.
        try { method?.Invoke(target, null); }
        catch (TargetInvocationException e) { Report(e.InnerException); }
    }

    // A component on an active object wakes when it is added, and a whole tree when it comes into the scene.
    internal static void Wake(Component c)
    {
        if (c is MonoBehaviour m)
        {
            if (!m.awoken) { m.awoken = true; Send(m, "Awake", true); }
            Send(m, "OnEnable", m.enabled && m.gameObject.activeInHierarchy);
        }
    }

    internal static void Wake(GameObject go)
    {
        foreach (MonoBehaviour m in Under(go)) Wake(m);
    }

    internal static void Changed(GameObject go, bool wasActive)
    {
        if (wasActive == go.activeInHierarchy) return;
        if (go.activeInHierarchy) Wake(go);
        else foreach (MonoBehaviour m in Under(go).Where(m => m.awoken)) Send(m, "OnDisable", m.enabled);
    }

    // The behaviours of an object and of its children that are themselves set active.
    static IEnumerable<MonoBehaviour> Under(GameObject go) =>
        go.GetComponents<MonoBehaviour>().Concat(go.transform.children.ToList().Where(c => c.gameObject.activeSelf).SelectMany(c => Under(c.gameObject)));
}

static class Cloner
{
    internal static GameObject Tree(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer, hideFlags = source.hideFlags };
        copy.SetActive(source.activeSelf);
        map[source] = copy;
        map[source.transform] = copy.transform;
        copy.transform.localPosition = source.transform.localPosition;
        copy.transform.localRotation = source.transform.localRotation;
        copy.transform.localScale = source.transform.localScale;
        foreach (Component c in source.components.Skip(1))
        {
            var twin = (Component)Activator.CreateInstance(c.GetType(), true);
            twin.gameObject = copy;
            if (c is Behaviour b) ((Behaviour)twin).enabled = b.enabled;
            copy.components.Add(twin);
            map[c] = twin;
        }
        foreach (Transform child in source.transform.children)
            Tree(child.gameObject, map).transform.SetParent(copy.transform, false);
        return copy;
    }

    internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        // Every instance field of the component's own classes is copied, including private and
        // unserialized ones, and plain reference objects are shared with the original. Unity's
        // Instantiate copies only serialized fields, leaves the others at their defaults, and
        // copies serializable class fields by value.
        for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly || f.FieldType.IsValueType) f.SetValue(to, Map(f.GetValue(from), map));
                else if (f.GetValue(to) is IList list && f.GetValue(from) is IList items) { list.Clear(); foreach (object i in items) list.Add(Map(i, map)); }
    }

    // References into the cloned tree point at the clones; lists and arrays are copied, never shared, and
    // events start afresh, since run-time listeners are never saved with a prefab.
    static object Map(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object o: return map.TryGetValue(o, out Object twin) ? twin : o;
            case UnityEventBase: return Activator.CreateInstance(value.GetType());
            case Array a:
                var copy = Array.CreateInstance(a.GetType().GetElementType()!, a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Map(a.GetValue(i), map), i);
                return copy;
            case IList list when value.GetType().IsGenericType:
                var fresh = (IList)Activator.CreateInstance(value.GetType());
                foreach (object i in list) fresh.Add(Map(i, map));
                return fresh;
            default: return value;
        }
    }
}
