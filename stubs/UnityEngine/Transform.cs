// Stand-in for Unity's engine: Transform, the hierarchy and local/world position, rotation and scale.
// World values are computed through the parent chain on every read.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_pos, m_scale = Vector3.one;
        internal Quaternion m_rot = Quaternion.identity;

        public Vector3 localPosition { get => m_pos; set => m_pos = value; }
        public Quaternion localRotation { get => m_rot; set => m_rot = value.normalized; }
        public Vector3 localScale { get => m_scale; set => m_scale = value; }
        public Vector3 localEulerAngles { get => m_rot.eulerAngles; set => m_rot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(m_pos) : m_pos;
            set => m_pos = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_rot : m_rot;
            set => m_rot = (m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        // Products of the local scales: exact when no parent is both rotated and unevenly scaled.
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_scale) : m_scale;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { m_pos = p; localRotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = m_pos + m_rot * Vector3.Scale(m_scale, p);
            return m_parent != null ? m_parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            var q = Quaternion.Inverse(m_rot) * (p - m_pos);
            return new Vector3(Div(q.x, m_scale.x), Div(q.y, m_scale.y), Div(q.z, m_scale.z));
        }
        static float Div(float a, float b) => b != 0f ? a / b : 0f;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent != null ? m_parent.root : this;
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (ReferenceEquals(t, p)) return true; return false; }
        /// <summary>
        /// Enumerates a copy of the child list taken when enumeration starts, so reparenting or
        /// adding children inside a foreach doesn't change the loop. Unity's own enumerator reads
        /// children by index as it goes, so the same loop there can skip or repeat children.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is null == false && !Alive(p)) p = null;
            if (ReferenceEquals(p, m_parent)) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Can't parent a Transform under its own child."); return; }
            bool was = m_go.activeInHierarchy;
            var wp = position; var wr = rotation; var ws = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                m_scale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            Frames.Switched(m_go, was);
        }

        // "a/b" walks down by child names; inactive children are found too.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.m_children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }
}
