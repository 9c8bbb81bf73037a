/*
 * Builds a small leather pouch model (bag, patch, drawstring, two beaded cords, a knot and three
 * coins) as child objects under a given parent, from meshes made by spinning 2D profiles round the
 * Y axis. Make must first find a base material through Basis, because Mat clones that material and
 * reads it from shared static state. Pouch draws from one Random seeded with a fixed value, so
 * every call gives the same shape. Materials, cord meshes and the mottle texture are cached in
 * static fields that every call shares. Lathe emits unshared triangles and SoftNormals smooths
 * them again across coincident positions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuestHeim
{
    internal static class PouchModel
    {
        /// <summary>
        /// Keyed by colour hex, gloss and glow text; an entry whose Unity object has been destroyed
        /// compares equal to null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by radius to four decimals and side count, e.g. "0.0035/5".
        /// </summary>
        private static readonly Dictionary<string, Mesh> _rods = new Dictionary<string, Mesh>();
        /// <summary>
        /// Set once a prefab yields a material, after which the scene argument is no longer
        /// consulted.
        /// </summary>
        private static Material _basis;
        private static Texture2D _mottle;

        /// <summary>
        /// Returns null and builds nothing when no base material can be found. The local 180° turn
        /// about Y applies to the whole model.
        /// </summary>
        public static GameObject Make(Transform parent, ZNetScene scene)
        {
            if (Basis(scene) == null)
                return null;

            GameObject root = new GameObject("questheim_pouch_model");
            root.transform.SetParent(parent, false);
            root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            Pouch(root, new System.Random(17));
            return root;
        }

        /// <summary>
        /// Tries the named prefabs in order and keeps the shared material of the first mesh
        /// renderer found, including renderers on inactive children.
        /// </summary>
        private static Material Basis(ZNetScene scene)
        {
            if (_basis != null)
                return _basis;
            if (scene == null)
                return null;
            foreach (string name in new[] { "MeadHealthMinor", "Wood", "AxeStone" })
            {
                GameObject prefab = scene.GetPrefab(name);
                MeshRenderer renderer = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                if (renderer != null && renderer.sharedMaterial != null)
                    return _basis = renderer.sharedMaterial;
            }
            return null;
        }

        // One pouch, built of lathes about its vertical axis: every profile
        // is a Y -> R(Y) relationship, and the side is sin(a) * R / -cos(a) * R.
        private static void Pouch(GameObject root, System.Random rnd)
        {
            Color hide = new Color(0.42f, 0.27f, 0.15f);
            // The Warp constructor takes five values from rnd before anything else does, so adding
            // or reordering any Range call shifts every later random value.
            Warp warp = new Warp(rnd, 0.14f, 0.05f, 0.3f, 0.14f);

            // The hide bag, warped a little and lit as one surface with a crease.
            Add(root, "bag", Lathe(new[] {
                V(0f, -0.15f), V(0.030f, -0.147f), V(0.050f, -0.130f), V(0.059f, -0.100f),
                V(0.056f, -0.070f), V(0.042f, -0.050f), V(0.019f, -0.036f), V(0.021f, -0.028f),
                V(0.034f, -0.016f), V(0.031f, -0.011f), V(0.016f, -0.020f), V(0f, -0.024f),
            }, 8, warp: warp, crease: 66f), Mat(hide, 0.12f), null);

            // A patch on the side and the rope binding at the throat.
            GameObject patch = Add(root, "patch", Lathe(new[] {
                V(0f, -0.002f), V(0.018f, -0.002f), V(0.020f, 0f), V(0.018f, 0.002f), V(0f, 0.002f),
            }, 7), Mat(new Color(0.28f, 0.17f, 0.09f), 0.1f), new Vector3(0f, -0.098f, 0.054f));
            // The patch is a thin disc lathed about Y; tilting 90° about X turns its flat face
            // towards +Z, where it sits at z 0.054 near the bag's widest radius, with a random
            // roll.
            patch.transform.localRotation = Quaternion.Euler(90f, 0f, Range(rnd, -20f, 20f));
            Material rope = Mat(new Color(0.22f, 0.15f, 0.08f), 0.05f);
            // A torus of major radius 0.021 and tube radius 0.0032, placed just above the neck,
            // where the bag profile narrows to radius 0.019 at y -0.036.
            GameObject drawstring = Add(root, "drawstring",
                Ring(0.021f, 0.0032f, 9, 5), rope, new Vector3(0f, -0.034f, 0f));
            drawstring.transform.localRotation = Quaternion.Euler(
                Range(rnd, -6f, 6f), 0f, Range(rnd, -6f, 6f));

            // Cord ends hanging from the throat, each tipped with a bone bead.
            Material bone = Mat(new Color(0.75f, 0.68f, 0.5f), 0.4f);
            // The side sign mirrors each cord's anchor and outward drift across X.
            foreach (float side in new float[] { -1f, 1f })
            {
                Vector3 a = new Vector3(0.012f * side, -0.036f, 0.018f);
                // The tip hangs between 0.040 and 0.052 below the anchor and drifts 0.004 to 0.012
                // outward.
                Vector3 tip = a + new Vector3(
                    0.008f * side + Range(rnd, -0.004f, 0.004f),
                    -0.040f - Range(rnd, 0f, 0.012f), 0.008f);
                Rod(root, a, tip, 0.0022f, rope, 5);
                Add(root, "bead", Lathe(new[] {
                    V(0f, -0.005f), V(0.004f, -0.003f), V(0.005f, 0f),
                    V(0.004f, 0.003f), V(0f, 0.005f),
                }, 6), bone, tip);
            }
            // A little rope knot above the throat.
            Rod(root, new Vector3(-0.012f, -0.030f, -0.008f), new Vector3(-0.004f, 0f, 0f), 0.0035f, rope, 5);
            // The two slanted cords run up to the two ends of the short bar drawn on the next
            // line.
            Rod(root, new Vector3(0.012f, -0.030f, -0.008f), new Vector3(0.004f, 0f, 0f), 0.0035f, rope, 5);
            Rod(root, new Vector3(-0.004f, 0f, 0f), new Vector3(0.004f, 0f, 0f), 0.0035f, rope, 5);

            // The coins, in the mouth.
            Material coin = Mat(new Color(0.92f, 0.72f, 0.26f), 0.75f, 0.15f);
            // The coins stack 0.002 apart in height from y -0.016, each a disc of radius 0.011 and
            // thickness 0.0024 with random position and tilt.
            for (int c = 0; c < 3; c++)
            {
                GameObject disc = Add(root, "coin", Lathe(new[] {
                    V(0f, -0.0012f), V(0.011f, -0.0012f), V(0.011f, 0.0012f), V(0f, 0.0012f),
                }, 9), coin, new Vector3(
                    Range(rnd, -0.012f, 0.012f), -0.016f + c * 0.002f, Range(rnd, -0.010f, 0.010f)));
                disc.transform.localRotation = Quaternion.Euler(
                    Range(rnd, -50f, 50f), Range(rnd, 0f, 360f), Range(rnd, -50f, 50f));
            }
        }

        /// <summary>
        /// The first argument is the radius and the second the height, so profiles read as (R, Y)
        /// pairs.
        /// </summary>
        private static Vector2 V(float r, float y) => new Vector2(r, y);
        /// <summary>
        /// Uniform in [min, max), because NextDouble never returns 1.
        /// </summary>
        private static float Range(System.Random rnd, float min, float max) => min + (float)rnd.NextDouble() * (max - min);
        /// <summary>
        /// Replaces z with z minus bow times x squared; for example x 0.01 and bow 100 give an
        /// offset of -0.01.
        /// </summary>
        private static Vector3 P3(Vector2 p, float z, float bow) => new Vector3(p.x, p.y, z - bow * p.x * p.x);

        /// <summary>
        /// With no position the child stays at root's local origin; parenting with false keeps the
        /// new child's local transform.
        /// </summary>
        private static GameObject Add(GameObject root, string name, Mesh mesh, Material material, Vector3? at = null)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            if (at.HasValue)
                child.transform.localPosition = at.Value;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
            return child;
        }

        // A straight cord between two points, or - with a bow - a sagging
        // cord made of four straight pieces.
        private static void Rod(GameObject root, Vector3 from, Vector3 to, float radius, Material m,
            int sides = 5, float bow = 0f, float lift = 0f)
        {
            // The bowed branch discards the z of from and to: each of the five points, at 0, 1/4,
            // 1/2, 3/4 and 1 along the line, gets z = lift - bow·x². The four recursive calls use
            // bow 0, so each is a straight piece.
            if (bow > 0f)
            {
                Vector3 prev = P3(new Vector2(from.x, from.y), lift, bow);
                for (int i = 1; i <= 4; i++)
                {
                    Vector3 w = Vector3.Lerp(from, to, i / 4f);
                    Vector3 now = P3(new Vector2(w.x, w.y), lift, bow);
                    Rod(root, prev, now, radius, m, sides);
                    prev = now;
                }
                return;
            }
            // One lathe per size: every cord of the same radius and sides is the same mesh.
            string key = radius.ToString("0.0000") + "/" + sides;
            // A closed cylinder from -0.15·radius to height 1, scaled along Y to the cord's
            // length, so one mesh serves cords of any length.
            if (!_rods.TryGetValue(key, out Mesh mesh) || mesh == null)
                _rods[key] = mesh = Lathe(new[] {
                    V(0f, -0.15f * radius), V(radius, -0.15f * radius), V(radius, 1f), V(0f, 1f)}, sides);
            // The cord runs along its local Y axis, base at local 0.
            Vector3 d = to - from;
            GameObject cord = Add(root, "cord", mesh, m, from);
            // Maps local up onto the cord direction; a near-zero span falls back to up and gets a
            // Y scale close to zero.
            cord.transform.localRotation = Quaternion.FromToRotation(Vector3.up,
                d.sqrMagnitude > 1e-10f ? d.normalized : Vector3.up);
            // For the knot bar from (-0.004, 0, 0) to (0.004, 0, 0), the length is 0.008 and the
            // rotation turns up onto +X.
            cord.transform.localScale = new Vector3(1f, d.magnitude, 1f);
        }

        /// <summary>
        /// Depends on _basis being set by Basis, which Make checks before Pouch runs. Colours that
        /// round to the same 8-bit hex, gloss and glow share one material.
        /// </summary>
        private static Material Mat(Color colour, float gloss, float glow = 0f)
        {
            string key = ColorUtility.ToHtmlStringRGB(colour) + gloss.ToString("0.00") + glow.ToString("0.0");
            if (_materials.TryGetValue(key, out Material m) && m != null)
                return m;

            // Copies the base material's shader and properties, then overrides the colour.
            m = new Material(_basis) { name = "questheim_" + key, color = colour };
            if (m.HasProperty("_MainTex"))
                m.mainTexture = Mottle();
            // The wood's own maps would grain every surface we own.
            foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap", "_DetailAlbedoMap", "_DetailNormalMap" })
                if (m.HasProperty(map))
                    m.SetTexture(map, null);
            // Turns off the keywords whose maps were just cleared.
            m.DisableKeyword("_NORMALMAP");
            m.DisableKeyword("_METALLICGLOSSMAP");
            // Zero metallic, with gloss as the Standard shader smoothness.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            // Only the coin material passes a glow, giving an emission of 0.15 times its colour.
            if (glow > 0f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", colour * glow);
            }
            else
            {
                m.DisableKeyword("_EMISSION");
            }
            _materials[key] = m;
            return m;
        }

        /// <summary>
        /// Value noise: a 5×5 grid of random values is bilinearly sampled at four cells across a
        /// 32-pixel width, then per-pixel jitter is added. Grey levels range from 0.76 up to 1.0.
        /// At x 31, u is 3.875, so x0 is 3 and x0+1 is 4, still inside the grid.
        /// </summary>
        private static Texture2D Mottle()
        {
            if (_mottle != null)
                return _mottle;

            System.Random rnd = new System.Random(5);
            float[,] noise = new float[5, 5];
            for (int y = 0; y < 5; y++)
            for (int x = 0; x < 5; x++)
                noise[x, y] = (float)rnd.NextDouble();
            const int n = 32;
            Color[] colours = new Color[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = x / (float)n * 4f, v = y / (float)n * 4f;
                int x0 = (int)u, y0 = (int)v;
                float fx = u - x0, fy = v - y0;
                float l = Mathf.Lerp(noise[x0, y0], noise[x0 + 1, y0], fx);
                float r = Mathf.Lerp(noise[x0, y0 + 1], noise[x0 + 1, y0 + 1], fx);
                float value = 0.76f + 0.14f * Mathf.Lerp(l, r, fy) + 0.1f * (float)rnd.NextDouble();
                colours[y * n + x] = new Color(value, value, value, 1f);
            }
            // Repeat wrap lets UVs outside 0..1 tile, and point filtering keeps the pixels blocky.
            // Apply with makeNoLongerReadable true frees the CPU copy, so the pixels cannot be
            // changed later.
            _mottle = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "questheim_mottle" };
            _mottle.wrapMode = TextureWrapMode.Repeat;
            _mottle.filterMode = FilterMode.Point;
            _mottle.SetPixels(colours);
            _mottle.Apply(false, true);
            return _mottle;
        }

        // A lathe about Y, with every face lit by the surface it is a face
        // *of*: adjacent faces just past the crease angle stay hard.
        private static Mesh Lathe(Vector2[] profile, int sides, float phase = 0f, Warp warp = null, float crease = 66f)
        {
            // For each pair of neighbouring profile points and each side, four corners are made at
            // angles a and b, and the quad is split into two triangles. The first triangle is
            // skipped when the lower point lies on the axis, where its corners coincide. The v
            // coordinate is height times four, e.g. -0.15 gives -0.6.
            List<Vector3> all = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> order = new List<int>();
            for (int ring = 0; ring < profile.Length - 1; ring++)
            {
                Vector2 p = profile[ring], q = profile[ring + 1];
                for (int side = 0; side < sides; side++)
                {
                    float a = (side + phase) * Mathf.PI * 2f / sides;
                    float b = (side + 1 + phase) * Mathf.PI * 2f / sides;
                    int k = all.Count;
                    all.Add(P(p, a, warp));
                    all.Add(P(p, b, warp));
                    all.Add(P(q, b, warp));
                    all.Add(P(q, a, warp));
                    float u1 = side / (float)sides, u2 = (side + 1) / (float)sides;
                    uvs.Add(new Vector2(u1, p.y * 4f)); uvs.Add(new Vector2(u2, p.y * 4f));
                    uvs.Add(new Vector2(u2, q.y * 4f)); uvs.Add(new Vector2(u1, q.y * 4f));
                    if (p.x > 1e-5f) { order.Add(k); order.Add(k + 3); order.Add(k + 1); }
                    order.Add(k + 1); order.Add(k + 3); order.Add(k + 2);
                }
            }
            // Drop the degenerate slivers at poles and mouths.
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> tex = new List<Vector2>();
            List<int> tris = new List<int>();
            // Each surviving triangle gets three vertices of its own, with none shared, so every
            // triangle keeps its own face normal before SoftNormals.
            for (int i = 0; i < order.Count; i += 3)
            {
                Vector3 a = all[order[i]], b = all[order[i + 1]], c = all[order[i + 2]];
                // Drops a triangle whose cross product is below 1e-16 in squared length, such as a
                // quad half whose upper point sits on the axis.
                if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-16f)
                    continue;
                int k = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c);
                tex.Add(uvs[order[i]]); tex.Add(uvs[order[i + 1]]); tex.Add(uvs[order[i + 2]]);
                tris.Add(k); tris.Add(k + 1); tris.Add(k + 2);
            }
            Mesh mesh = new Mesh { name = "questheim_lathe" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, tex);
            mesh.SetTriangles(tris, 0);
            mesh.SetNormals(SoftNormals(verts, crease));
            mesh.RecalculateBounds();
            return mesh;
        }

        // A rounded ring: a small circle as the profile, lathed round the Y axis.
        private static Mesh Ring(float R, float r, int sides, int around)
        {
            // The profile has around+1 points; the first and last angles differ by 2π and so
            // coincide, closing the tube. With around 5 the step is 72°.
            Vector2[] profile = new Vector2[around + 1];
            for (int i = 0; i <= around; i++)
            {
                float p = -Mathf.PI / 2f + i * Mathf.PI * 2f / around;
                profile[i] = V(R + Mathf.Cos(p) * r, Mathf.Sin(p) * r);
            }
            return Lathe(profile, sides);
        }

        /// <summary>
        /// Without warp, angle 0 puts the point at -Z, and growing angles move it towards +X.
        /// </summary>
        private static Vector3 P(Vector2 p, float a, Warp warp) => warp != null ? warp.Apply(p, a) : new Vector3(Mathf.Sin(a) * p.x, p.y, -Mathf.Cos(a) * p.x);
        // A vertex is lit by the average of every face that meets it,
        // except those past the crease angle from its own face.
        private static List<Vector3> SoftNormals(List<Vector3> verts, float crease)
        {
            // Quantise positions to a hundredth of a millimetre so coincident
            // vertices share a key despite rounding error.
            Vector3[] face = new Vector3[verts.Count / 3];
            // The raw cross product has length twice the triangle's area, so the sum below is
            // weighted by area.
            for (int i = 0; i < face.Length; i++)
                face[i] = Vector3.Cross(verts[i * 3 + 1] - verts[i * 3], verts[i * 3 + 2] - verts[i * 3]);
            Dictionary<Vector3Int, List<int>> at = new Dictionary<Vector3Int, List<int>>();
            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 q = verts[i] * 100000f;
                Vector3Int key = new Vector3Int(Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), Mathf.RoundToInt(q.z));
                if (!at.TryGetValue(key, out List<int> list)) at[key] = list = new List<int>();
                list.Add(i);
            }
            // A crease of 66° gives a cosine of about 0.41; a vertex's own face always passes,
            // with a dot product of 1.
            float cos = Mathf.Cos(crease * Mathf.Deg2Rad);
            Vector3[] normals = new Vector3[verts.Count];
            foreach (List<int> list in at.Values)
            foreach (int i in list)
            {
                // Triangle i/3 owns vertex i, since vertices come in consecutive threes.
                Vector3 mine = face[i / 3].normalized;
                Vector3 sum = Vector3.zero;
                foreach (int k in list)
                    if (Vector3.Dot(mine, face[k / 3].normalized) >= cos)
                        sum += face[k / 3];
                // Falls back to the face's own normal if the weighted sum cancels out.
                normals[i] = sum.sqrMagnitude > 0f ? sum.normalized : mine;
            }
            return new List<Vector3>(normals);
        }

        // Bends a lathe's profile: wobbles the radius, tips the rim and leans
        // the whole shape a little.
        private sealed class Warp
        {
            private readonly Vector2 _lean;
            private readonly float _wobble, _tip, _height, _p1, _p2, _p3;

            public Warp(System.Random rnd, float wobble, float lean, float tip, float height)
            {
                _wobble = wobble;
                _tip = tip;
                // The floor keeps the division in Apply away from zero.
                _height = Mathf.Max(height, 0.001f);
                _p1 = Range(rnd, 0f, Mathf.PI * 2f);
                _p2 = Range(rnd, 0f, Mathf.PI * 2f);
                _p3 = Range(rnd, 0f, Mathf.PI * 2f);
                float a = Range(rnd, 0f, Mathf.PI * 2f);
                // The lean points at a random angle in the XZ plane, with length between 0.6 and 1
                // times lean.
                _lean = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * lean * Range(rnd, 0.6f, 1f);
            }

            public Vector3 Apply(Vector2 p, float a)
            {
                // The scale stays within 1 ± wobble, since the two sine weights sum to 1; with
                // 0.14 it lies between 0.86 and 1.14. The p.y·25 term makes the wobble vary with
                // height.
                float radius = p.x * (1f + _wobble * (0.6f * Mathf.Sin(2f * a + _p1 + p.y * 25f) + 0.4f * Mathf.Sin(3f * a + _p2)));
                // The tip factor clamps y/height to 0..1: it is zero for y at or below 0 and full
                // for y at or above height.
                float height = p.y + _tip * radius * Mathf.Sin(a + _p3) * Mathf.Clamp01(p.y / _height);
                // The lean shears X and Z in proportion to y, so points further from y 0 shift
                // further.
                return new Vector3(Mathf.Sin(a) * radius + _lean.x * p.y, height, -Mathf.Cos(a) * radius + _lean.y * p.y);
            }
        }
    }
}
