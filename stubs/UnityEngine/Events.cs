// Stand-in for Unity's UnityEvent (Unity is not available here): listeners added at run time, and the
// persistent listeners that a prefab is saved with, of which the game's stand-in prefabs have none.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events;

public delegate void UnityAction();

public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

public abstract class UnityEventBase
{
    public int GetPersistentEventCount() => 0;
    public Object GetPersistentTarget(int index) => throw new ArgumentOutOfRangeException(nameof(index));
    public void SetPersistentListenerState(int index, UnityEventCallState state) => throw new ArgumentOutOfRangeException(nameof(index));
}

public class UnityEvent : UnityEventBase
{
    readonly List<UnityAction> listeners = [];
    public void AddListener(UnityAction call) => listeners.Add(call);

    public void Invoke()
    {
        foreach (UnityAction call in listeners.ToList()) call();
    }
}
