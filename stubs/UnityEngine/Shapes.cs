// Stand-in for Unity's engine: Mesh (vertex data, computed normals/tangents/bounds), Shader and Material (properties,
// keywords), MeshFilter, Renderer, the colliders and GameObject.CreatePrimitive building its meshes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class Mesh : Object
    {
        Vector3[] m_v = new Vector3[0], m_n = new Vector3[0];
        Vector4[] m_t = new Vector4[0];
        readonly Vector2[][] m_uv = new Vector2[8][];
        List<int[]> m_sub = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true here; in Unity a mesh imported without Read/Write enabled is not
        /// readable.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_v.Length;
        public int subMeshCount
        {
            get => m_sub.Count;
            set { while (m_sub.Count < value) m_sub.Add(new int[0]); if (value > 0 && value < m_sub.Count) m_sub.RemoveRange(value, m_sub.Count - value); }
        }
        public Vector3[] vertices { get => (Vector3[])m_v.Clone(); set => m_v = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_n.Clone(); set { if (Fits(value, "normals")) m_n = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get => (Vector4[])m_t.Clone(); set { if (Fits(value, "tangents")) m_t = (Vector4[])value.Clone(); } }
        public Vector2[] uv { get => (Vector2[])(m_uv[0] ?? new Vector2[0]).Clone(); set { if (Fits(value, "uv")) m_uv[0] = (Vector2[])value.Clone(); } }
        public int[] triangles { get => m_sub.SelectMany(s => s).ToArray(); set { m_sub = new List<int[]> { new int[0] }; SetTriangles(value, 0); } }

        bool Fits(Array a, string what)
        {
            if (a != null && (a.Length == m_v.Length || a.Length == 0)) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (Fits(uvs.ToArray(), "uv")) m_uv[channel] = uvs.ToArray(); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        // As in Unity, setting triangles checks the indices and recalculates the bounds.
        public void SetTriangles(int[] tris, int submesh)
        {
            if (tris.Length % 3 != 0 || tris.Any(i => i < 0 || i >= m_v.Length))
            {
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + tris.Length + ", VertexCount: " + m_v.Length);
                return;
            }
            // A submesh index past the end grows subMeshCount here. Unity logs an error instead
            // and expects subMeshCount to be raised first.
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_sub[submesh] = (int[])tris.Clone();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_v[0], Vector3.zero);
            foreach (var v in m_v) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex; the front face is the clockwise one (cross(b-a, c-a)).
        public void RecalculateNormals()
        {
            var n = new Vector3[m_v.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(m_v[t[i + 1]] - m_v[t[i]], m_v[t[i + 2]] - m_v[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            m_n = n.Select(v => v.normalized).ToArray();
        }

        // Tangents along increasing u, made orthogonal to the normal; w holds the bitangent's handedness.
        public void RecalculateTangents()
        {
            var uv0 = m_uv[0];
            if (uv0 == null || uv0.Length != m_v.Length) return;
            if (m_n.Length != m_v.Length) RecalculateNormals();
            var tan = new Vector3[m_v.Length];
            var bit = new Vector3[m_v.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2];
                Vector3 e1 = m_v[b] - m_v[a], e2 = m_v[c] - m_v[a];
                Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Math.Abs(det) < 1e-12f) continue;
                var s = (e1 * d2.y - e2 * d1.y) / det;
                var r = (e2 * d1.x - e1 * d2.x) / det;
                foreach (var k in new[] { a, b, c }) { tan[k] += s; bit[k] += r; }
            }
            m_t = new Vector4[m_v.Length];
            for (int i = 0; i < m_v.Length; i++)
            {
                var n = m_n[i];
                var o = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                m_t[i] = new Vector4(o.x, o.y, o.z, Vector3.Dot(Vector3.Cross(n, o), bit[i]) < 0f ? -1f : 1f);
            }
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();
        const string Basic = "_Color=c _MainTex=t";
        const string Standard = Basic + " _Cutoff=0.5 _Glossiness=0.5 _Metallic=0 _MetallicGlossMap=t _BumpScale=1 _BumpMap=t _OcclusionStrength=1 _OcclusionMap=t"
            + " _EmissionColor=k _EmissionMap=t _DetailMask=t _DetailAlbedoMap=t _DetailNormalMap=t";
        // Valheim's own shaders add vertex wobble and water ripple to the standard set.
        const string Custom = Standard + " _ValueNoise=1 _ValueNoiseVertex=0 _RippleDistance=0 _RippleFreq=0 _RippleSpeed=0";
        internal readonly Dictionary<string, object> m_defaults = new Dictionary<string, object>();

        // Unlit/, Sprites/ and UI/ shaders carry colour and main texture, Custom/ ones the Valheim set, others
        // Standard's properties. One Shader object per name, found again while it lives.
        public static Shader Find(string name)
        {
            // Here any non-empty name gives a shader, with a property set picked from its prefix;
            // Unity's Find gives null for a shader it does not have.
            if (string.IsNullOrEmpty(name)) return null;
            if (s_loaded.TryGetValue(name, out var s) && s) return s;
            s = new Shader { name = name };
            var set = name.StartsWith("Unlit/") || name.StartsWith("Sprites/") || name.StartsWith("UI/") ? Basic : name.StartsWith("Custom/") ? Custom : Standard;
            foreach (var p in set.Split(' '))
            {
                var kv = p.Split('=');
                s.m_defaults[kv[0]] = kv[1] == "c" ? Color.white : kv[1] == "k" ? Color.black : kv[1] == "t" ? null : (object)float.Parse(kv[1], System.Globalization.CultureInfo.InvariantCulture);
            }
            return s_loaded[name] = s;
        }
    }

    public class Material : Object
    {
        Shader m_shader;
        Dictionary<string, object> m_props = new Dictionary<string, object>();
        HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); name = source.name; renderQueue = source.renderQueue; }

        public Shader shader
        {
            get => m_shader;
            set
            {
                m_shader = value;
                if (value != null) foreach (var kv in value.m_defaults) if (!m_props.ContainsKey(kv.Key)) m_props[kv.Key] = kv.Value;
            }
        }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value ?? new string[0]); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_shader = mat.m_shader;
            m_props = new Dictionary<string, object>(mat.m_props);
            m_keywords = new HashSet<string>(mat.m_keywords);
        }

        public bool HasProperty(string name) => m_shader != null && m_shader.m_defaults.ContainsKey(name);
        T Get<T>(string name) => m_props.TryGetValue(name, out var v) && v is T t ? t : default;
        public float GetFloat(string name) => Get<float>(name);
        public void SetFloat(string name, float value) => m_props[name] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public Color GetColor(string name) => Get<Color>(name);
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_mesh, m_own;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        // Reading mesh gives this filter its own copy first, as Unity does.
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !ReferenceEquals(m_mesh, m_own)) { m_own = Instantiate(m_mesh); m_own.name = m_mesh.name + " Instance"; m_mesh = m_own; }
                return m_mesh;
            }
            set => m_mesh = value;
        }
    }

    public class Renderer : Component
    {
        Material[] m_mats = new Material[0];
        Material m_own;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => m_mats.Length > 0 ? m_mats[0] : null;
            set { if (m_mats.Length == 0) m_mats = new Material[1]; m_mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_mats.Clone(); set => m_mats = (Material[])(value ?? new Material[0]).Clone(); }
        // Reading material gives this renderer its own copy of the first material, named "(Instance)".
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m != null && !ReferenceEquals(m, m_own)) m_mats[0] = m_own = new Material(m) { name = m.name + " (Instance)" };
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        /// <summary>
        /// Colliders are only flags here: nothing collides or triggers.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_default;

        // Unity's built-in shapes (the cube and the cylinder here): the shared mesh, the default material and the
        // matching collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (type != PrimitiveType.Cube && type != PrimitiveType.Cylinder) throw new NotSupportedException("The stand-in engine builds the Cube and Cylinder primitives only.");
            var go = new GameObject(type.ToString());
            if (!s_meshes.TryGetValue(type, out var mesh) || mesh == null) s_meshes[type] = mesh = Build(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_default == null) s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_default;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        static Mesh Build(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            // One quad, wound so its front (clockwise) face looks along out.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 out_, float u0, float u1, float v0, float v1)
            {
                int i = v.Count;
                v.AddRange(new[] { a, b, c, d });
                uv.AddRange(new[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1) });
                bool front = Vector3.Dot(Vector3.Cross(c - a, d - b), out_) > 0f; // the diagonals survive a collapsed edge
                tri.AddRange(front ? new[] { i, i + 1, i + 2, i, i + 2, i + 3 } : new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            // A solid of revolution about y from a (radius, height) profile running bottom to top.
            void Lathe(Vector2[] p, int sides)
            {
                for (int j = 0; j + 1 < p.Length; j++)
                    for (int s = 0; s < sides; s++)
                    {
                        float a0 = s * 2 * Mathf.PI / sides, a1 = (s + 1) * 2 * Mathf.PI / sides, am = (a0 + a1) / 2;
                        Vector3 P(Vector2 q, float a) => new Vector3(q.x * Mathf.Cos(a), q.y, q.x * Mathf.Sin(a));
                        var d = p[j + 1] - p[j];
                        var o = new Vector3(d.y * Mathf.Cos(am), -d.x, d.y * Mathf.Sin(am));
                        Quad(P(p[j], a0), P(p[j], a1), P(p[j + 1], a1), P(p[j + 1], a0), o, (float)s / sides, (float)(s + 1) / sides, (float)j / (p.Length - 1), (j + 1f) / (p.Length - 1));
                    }
            }
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        var a = new Vector3(n.y != 0 ? 1 : 0, n.y != 0 ? 0 : 1, 0) * 0.5f;
                        var b = Vector3.Cross(n, a);
                        var c = n * 0.5f;
                        Quad(c - a - b, c - a + b, c + a + b, c + a - b, n, 0, 1, 0, 1);
                    }
                    break;
                default:
                    Lathe(new[] { new Vector2(0, -1), new Vector2(0.5f, -1), new Vector2(0.5f, 1), new Vector2(0, 1) }, 20);
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            return mesh;
        }
    }
}
