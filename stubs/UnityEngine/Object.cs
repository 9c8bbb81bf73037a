// Stand-in for Unity's engine: Object (identity, destroyed-equals-null, Instantiate, Destroy, Find), ScriptableObject,
// Time, Debug (to Console.Out) and the script attributes. The work behind them lives in Frames.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId;
        string m_name = "";
        internal bool m_destroyed;
        internal readonly int m_id;

        public Object()
        {
            m_id = ++s_nextId;
            Frames.Track(this);
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        internal static bool Alive(Object o) => !(o is null) && !o.m_destroyed;
        // Unity's null check: a destroyed object compares equal to null and to any other destroyed object.
        public static bool operator ==(Object a, Object b) { bool la = Alive(a), lb = Alive(b); return la && lb ? ReferenceEquals(a, b) : la == lb; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !Alive(this);
        public override int GetHashCode() => m_id;
        public override string ToString() => Alive(this) ? name + " (" + GetType().FullName + ")" : "null";

        public static T Instantiate<T>(T original) where T : Object => (T)Frames.Clone(original, null, true, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Frames.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Frames.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Frames.Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Frames.Clone(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => Frames.Clone(original, null, true, null);

        // Inside a frame the object lives on until the frame ends; outside one it goes at once.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!Alive(obj)) return;
            if (Frames.InFrame || t > 0f) Frames.Pending.Add((obj, Time.time + t));
            else Frames.DestroyNow(obj);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored and the object is destroyed at once; Unity refuses to
        /// destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Frames.DestroyNow(obj);

        // There is one scene here and it is never unloaded, so nothing is lost on a scene load; Unity only
        // accepts roots (or moves a child's root), and so does this.
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null) Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects.");
            go.transform.root.gameObject.m_keep = true;
        }

        // Objects in the scene that are active in the hierarchy (assets count too).
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = Frames.LiveObjects().OfType<T>().Where(o => (o as GameObject ?? (o as Component)?.gameObject)?.activeInHierarchy ?? true);
            return sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.m_id).ToArray() : found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Frames.Call(so, Frames.Awake);
            Frames.Call(so, Frames.OnEnable);
            return so;
        }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// This counts from the first use of Time, when the stopwatch starts; Unity counts from the
        /// start of the game.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }

    public static class Debug
    {
        static readonly object s_lock = new object();
        static void Write(string prefix, object message)
        {
            lock (s_lock) System.Console.Out.WriteLine(prefix + (message ?? "Null"));
        }
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        public static void LogException(Exception exception) => Write("[Exception] ", exception);
        /// <summary>
        /// The context is dropped here; Unity uses it to point at the object in the editor.
        /// </summary>
        public static void LogException(Exception exception, Object context) => Write("[Exception] ", exception);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
}
