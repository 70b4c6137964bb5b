// Stand-in for Unity's UnityEvent (Unity is not available here): runtime listeners, and the
// persistent listeners a prefab is saved with, each aimed at a target object and switchable off.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events;

public delegate void UnityAction();

public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

public abstract class UnityEventBase
{
    internal sealed class Persistent
    {
        internal Object target;
        internal string method;
        internal UnityEventCallState state = UnityEventCallState.RuntimeOnly;
    }

    internal List<Persistent> persistent = [];
    internal List<Delegate> listeners = [];

    public int GetPersistentEventCount() => persistent.Count;
    public Object GetPersistentTarget(int index) => persistent[index].target;
    public void SetPersistentListenerState(int index, UnityEventCallState state) => persistent[index].state = state;

    protected void Raise(params object[] args)
    {
        foreach (var p in persistent.Where(p => p.state != UnityEventCallState.Off && p.target).ToList()) p.target.GetType().GetMethod(p.method)!.Invoke(p.target, args);
        foreach (var l in listeners.ToList()) l.DynamicInvoke(args);
    }

    // An instantiated copy keeps its own lists: the saved listeners, aimed at the copies inside the
    // copied tree, and no runtime ones, which are never saved.
    internal UnityEventBase Clone(Func<Object, Object> map)
    {
        var copy = (UnityEventBase)MemberwiseClone();
        copy.persistent = persistent.Select(p => new Persistent { target = map(p.target), method = p.method, state = p.state }).ToList();
        copy.listeners = [];
        return copy;
    }
}

public class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call) => listeners.Add(call);
    public void Invoke() => Raise();
}
