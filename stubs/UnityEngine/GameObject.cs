// Stand-in for Unity's engine: GameObject, Component, Behaviour and MonoBehaviour (with coroutines).
// Objects hold their components in order (Transform first); activation and lifecycle calls go through Frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true, m_keep;
        internal Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform { m_go = this };
            m_components.Add(m_transform);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here, while Unity only accepts layers 0 to 31 and reports an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (m_transform.m_parent == null || m_transform.m_parent.m_go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_active = value;
            Frames.Switched(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Frames.Attach(this, type, true);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }

        // Depth first, self included; without includeInactive only objects active in the hierarchy count.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in m_transform.m_children.ToArray())
                foreach (var g in child.m_go.Tree(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.m_components.OfType<T>()).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.m_components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_go.activeInHierarchy)
                    foreach (var c in t.m_go.m_components)
                        if (c is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.m_transform;
        public override string name { get => m_go != null ? m_go.name : base.name; set { if (m_go != null) m_go.name = value; else base.name = value; } }

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_go.TryGetComponent(type, out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_behaviourEnabled = true;
        public bool enabled { get => m_behaviourEnabled; set => Frames.SetEnabled(this, value); }
        public bool isActiveAndEnabled => m_behaviourEnabled && m_go != null && m_go.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_waitUntil;
        internal Coroutine m_waitFor;
        internal bool m_done;

        // Runs the routine until its next yield; a nested IEnumerator runs inline, as in Unity.
        internal void Step(MonoBehaviour owner)
        {
            if (m_done || Time.time < m_waitUntil || (m_waitFor != null && !m_waitFor.m_done)) return;
            m_waitFor = null;
            while (m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, owner); m_done = true; return; }
                if (!more) { m_stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: m_waitUntil = Time.time + w.m_Seconds; return;
                    case Coroutine c: m_waitFor = c; return;
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    // A WaitForEndOfFrame, null or any other value lands here and pauses the
                    // routine until the next Step, whereas Unity resumes a WaitForEndOfFrame later
                    // in the same frame.
                    default: return;
                }
            }
            m_done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_live;
        internal readonly List<Coroutine> m_routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_go == null || !m_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine();
            c.m_stack.Push(routine);
            m_routines.Add(c);
            c.Step(this);
            return c;
        }

        /// <summary>
        /// Only the Coroutine overload exists here, while Unity also takes an IEnumerator or a
        /// method name.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; m_routines.Remove(routine); } }
        public void StopAllCoroutines() { foreach (var c in m_routines) c.m_done = true; m_routines.Clear(); }

    }
}
