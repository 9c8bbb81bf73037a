// Stand-in for Unity's engine: the player loop. Frames.Step runs one frame (time, Start, FixedUpdate, Update,
// coroutines, LateUpdate, then the frame's deferred Destroys); Frames.Reset empties the world. It also holds the
// lifecycle (Awake/OnEnable/OnDisable/OnDestroy found by reflection), Destroy and Instantiate's deep clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public static class Frames
    {
        internal const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4, LateUpdate = 5, OnDisable = 6, OnDestroy = 7;
        static readonly string[] s_names = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> s_methods = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        static readonly List<WeakReference<Object>> s_all = new List<WeakReference<Object>>();
        static int s_prune = 4096;
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, float due)> Pending = new List<(Object, float)>();
        internal static bool InFrame;

        // Advances the clocks by seconds and runs one frame over every live behaviour.
        public static void Step(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            // Here deltaTime is exactly seconds times timeScale, with no ceiling. Unity caps it at
            // Time.maximumDeltaTime. A Step of several seconds therefore reaches every Update and
            // timer as one large delta.
            Time.deltaTime = seconds * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            s_behaviours.RemoveAll(b => !Object.Alive(b));
            var all = s_behaviours.ToArray();
            InFrame = true;
            try
            {
                foreach (var b in all)
                    if (Runs(b) && !b.m_started) { b.m_started = true; Call(b, Start); }
                // FixedUpdate runs exactly once per Step, whatever seconds is. Unity runs it zero
                // or more times a frame, in Time.fixedDeltaTime steps. Code that counts
                // FixedUpdate calls sees one per Step here.
                foreach (int phase in new[] { FixedUpdate, Update, -1, LateUpdate })
                    foreach (var b in all)
                    {
                        // Coroutines run on disabled behaviours too; only deactivation or Destroy stops them.
                        if (phase >= 0) { if (Runs(b) && b.m_started) Call(b, phase); }
                        else if (Object.Alive(b) && b.m_go.activeInHierarchy)
                            foreach (var c in b.m_routines.ToArray()) { c.Step(b); if (c.m_done) b.m_routines.Remove(c); }
                    }
            }
            finally { InFrame = false; }
            var due = Pending.Where(p => p.due <= Time.time).ToList();
            Pending.RemoveAll(p => p.due <= Time.time);
            foreach (var p in due) DestroyNow(p.obj);
        }

        // Destroys every live object and sets the clocks back to zero, for a fresh world in the same process.
        public static void Reset()
        {
            Pending.Clear();
            foreach (var o in LiveObjects().ToList())
                if (!(o is Component) && !(o is GameObject g && g.m_transform.m_parent != null)) DestroyNow(o);
            s_behaviours.Clear();
            s_all.Clear();
            RenderTexture.active = null;
            AssetBundle.ForgetAll();
            // The clocks go on, as a process's do: timers kept in statics still see time move forward.
            Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.timeScale = 1f;
        }

        static bool Runs(MonoBehaviour b) => Object.Alive(b) && b.m_behaviourEnabled && b.m_awoken && b.m_go.activeInHierarchy;

        internal static void Track(Object o)
        {
            if (s_all.Count >= s_prune)
            {
                s_all.RemoveAll(w => !w.TryGetTarget(out var t) || t.m_destroyed);
                s_prune = Math.Max(4096, s_all.Count * 2);
            }
            s_all.Add(new WeakReference<Object>(o));
        }

        internal static IEnumerable<Object> LiveObjects()
        {
            foreach (var w in s_all.ToArray())
                if (w.TryGetTarget(out var o) && Object.Alive(o)) yield return o;
        }

        // The lifecycle methods a class declares (private ones too), searched up to the engine's own classes.
        internal static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && t.Namespace != "UnityEngine"; t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static void Call(Object o, int which)
        {
            var t = o.GetType();
            if (!s_methods.TryGetValue(t, out var ms)) s_methods[t] = ms = s_names.Select(n => Find(t, n)).ToArray();
            if (ms[which] != null) Call(o, ms[which]);
        }

        // An exception is printed, as Unity does, so one faulty behaviour doesn't stop the frame.
        internal static void Call(Object o, MethodInfo m)
        {
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, o); }
        }

        static int Order(Type t)
        {
            if (!s_order.TryGetValue(t, out var n))
                s_order[t] = n = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return n;
        }

        internal static Component Attach(GameObject go, Type type, bool wake)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform))
                throw new ArgumentException("Can't add component of type " + type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_go = go;
            go.m_components.Add(c);
            if (c is MonoBehaviour b)
            {
                s_behaviours.Add(b);
                if (wake && go.activeInHierarchy) Wake(new[] { b });
            }
            return c;
        }

        // Awake (once) then OnEnable, lower DefaultExecutionOrder first, then hierarchy order.
        static void Wake(IEnumerable<MonoBehaviour> list)
        {
            foreach (var b in list.OrderBy(b => Order(b.GetType())).ToList())
            {
                if (!Object.Alive(b) || !b.m_go.activeInHierarchy) continue;
                if (!b.m_awoken) { b.m_awoken = true; Call(b, Awake); }
                if (b.m_behaviourEnabled && !b.m_live && Object.Alive(b) && b.m_go.activeInHierarchy) { b.m_live = true; Call(b, OnEnable); }
            }
        }

        static void Sleep(MonoBehaviour b, bool stop)
        {
            if (stop) b.StopAllCoroutines();
            if (!b.m_live) return;
            b.m_live = false;
            Call(b, OnDisable);
        }

        // Called after activeSelf or the parent changed: wakes or sleeps the subtree whose state flipped.
        internal static void Switched(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (!was && now) Wake(go.Tree(false).SelectMany(g => g.m_components.OfType<MonoBehaviour>()));
            else if (was && !now)
                foreach (var b in go.Tree(true).SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList()) Sleep(b, true);
        }

        internal static void SetEnabled(Behaviour c, bool value)
        {
            if (c.m_behaviourEnabled == value) return;
            c.m_behaviourEnabled = value;
            if (!(c is MonoBehaviour b) || !b.m_go.activeInHierarchy || !b.m_awoken) return;
            if (value) Wake(new[] { b });
            else Sleep(b, false);
        }

        internal static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            switch (o)
            {
                case GameObject go:
                    var tree = go.Tree(true).ToList();
                    var scripts = tree.SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList();
                    foreach (var b in scripts) Sleep(b, true);
                    foreach (var b in scripts) if (b.m_awoken) Call(b, OnDestroy);
                    go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                    go.m_transform.m_parent = null;
                    foreach (var g in tree)
                    {
                        foreach (var c in g.m_components) c.m_destroyed = true;
                        g.m_destroyed = true;
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        Sleep(mb, true);
                        if (mb.m_awoken) Call(mb, OnDestroy);
                    }
                    c.m_go.m_components.Remove(c);
                    c.m_destroyed = true;
                    break;
                default:
                    if (o is ScriptableObject) { Call(o, OnDisable); Call(o, OnDestroy); }
                    o.m_destroyed = true;
                    (o as Texture)?.Free();
                    break;
            }
        }

        sealed class RefEq : IEqualityComparer<object>
        {
            public static readonly RefEq Instance = new RefEq();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        // Instantiate: the whole hierarchy with its components; see Copy for what is deep and what is shared.
        internal static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(RefEq.Instance);
            var src = original as GameObject ?? (original as Component)?.m_go;
            if (src == null)
            {
                var copy = (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, typeof(Object), map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var pairs = new List<(Component from, Component to)>();
            foreach (var g in src.Tree(true))
            {
                var n = new GameObject(g.name) { m_active = g.m_active, layer = g.layer };
                map[g] = n;
                map[g.m_transform] = n.m_transform;
                var t = n.m_transform;
                t.m_pos = g.m_transform.m_pos; t.m_rot = g.m_transform.m_rot; t.m_scale = g.m_transform.m_scale;
                if (g != src)
                {
                    t.m_parent = (Transform)map[g.m_transform.m_parent];
                    t.m_parent.m_children.Add(t);
                }
                foreach (var c in g.m_components.Skip(1))
                {
                    var nc = Attach(n, c.GetType(), false);
                    map[c] = nc;
                    pairs.Add((c, nc));
                }
            }
            foreach (var (from, to) in pairs)
            {
                CopyFields(from, to, typeof(Component), map);
                if (from is Behaviour fb) ((Behaviour)to).m_behaviourEnabled = fb.m_behaviourEnabled;
            }

            var root = (GameObject)map[src];
            var rt = root.m_transform;
            rt.name = src.name + "(Clone)";
            var wp = pose?.pos ?? src.m_transform.position;
            var wr = pose?.rot ?? src.m_transform.rotation;
            if (parent != null && Object.Alive(parent))
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
            }
            if (parent == null || worldStays || pose != null) { rt.position = wp; rt.rotation = wr; }
            Switched(root, false);
            return (Object)map[original];
        }

        static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : FormatterServices.GetUninitializedObject(t);

        // Every instance field declared below stop, public or private; delegates and events keep the new object's own.
        static void CopyFields(object from, object to, Type stop, Dictionary<object, object> map)
        {
            // Every instance field is copied, including private fields and fields without
            // SerializeField. Unity's Instantiate copies only serialized fields and leaves the
            // rest as the new object's constructor and field initializers set them, so values
            // cached in private fields survive a clone here but not in Unity.
            for (var t = from.GetType(); t != null && t != stop && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(to, Copy(f.GetValue(from), map));
        }

        // Engine objects inside the clone map to their clones, others (meshes, materials, outside objects) stay shared.
        // Arrays, List<T> and [Serializable] classes are copied deep; other collections are copied one level;
        // anything else is shared.
        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object) return v;
            var t = v.GetType();
            if (t.IsValueType || v is string || v is Type || v is Delegate) return v;
            if (v is Array a)
            {
                var et = t.GetElementType();
                if (a.Rank > 1 || et.IsValueType || et == typeof(string)) return map[v] = a.Clone();
                var na = Array.CreateInstance(et, a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var e in (IList)v) nl.Add(Copy(e, map));
                return nl;
            }
            // Dictionaries, HashSets and other such collections get a one-level copy of their
            // contents here. Unity doesn't serialize them, so in its clones they hold only what
            // the field initializer put there.
            if (t.Namespace == "System.Collections.Generic")
            {
                try { return map[v] = Activator.CreateInstance(t, v); }
                catch (MissingMethodException) { return v; }
            }
            if (!t.IsSerializable || (t.Namespace ?? "").StartsWith("System")) return v;
            var n = New(t);
            map[v] = n;
            CopyFields(v, n, typeof(object), map);
            return n;
        }
    }
}
