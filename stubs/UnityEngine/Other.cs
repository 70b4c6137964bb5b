// Stand-in for the rest of Unity that the plug-in names (Unity is not available here): parent
// constraints, navigation and the keyboard.
namespace UnityEngine.Animations
{
    public sealed class ParentConstraint : Behaviour
    {
        public bool constraintActive = true;
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID, areaMask;
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners = [];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public int agentTypeID;
    }

    /// <summary>One flat floor, endless, at a height that a host lays, walked in straight lines by the one agent type, 0.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        static float? floor;

        /// <summary>For a host: the floor's height (null: no floor).</summary>
        public static void SetFloor(float? height) => floor = height;

        public static int GetSettingsCount() => 1;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new();

        /// <summary>The nearest point of the floor, if it is within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            var on = new Vector3(sourcePosition.x, floor ?? 0f, sourcePosition.z);
            bool found = floor.HasValue && filter.agentTypeID == 0 && Mathf.Abs(on.y - sourcePosition.y) <= maxDistance;
            hit = new NavMeshHit { position = found ? on : Vector3.zero, hit = found };
            return found;
        }

        /// <summary>A straight, complete path when both ends lie on the floor.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            bool on = SamplePosition(sourcePosition, out NavMeshHit a, 0.01f, filter) & SamplePosition(targetPosition, out NavMeshHit b, 0.01f, filter);
            path.corners = on ? [a.position, b.position] : [];
            path.status = on ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return on;
        }
    }
}

namespace UnityEngine.InputSystem
{
    using System.Collections.Generic;

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class KeyControl
    {
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public sealed class Keyboard
    {
        internal readonly Dictionary<Key, KeyControl> keys = [];
        public static Keyboard current { get; } = new();
        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl k) ? k : keys[key] = new KeyControl();

        /// <summary>For a host: the key goes down in the next frame that Engine.Step runs.</summary>
        public void Press(Key key) => this[key].pressedFrame = Time.frameCount + 1;
    }
}
