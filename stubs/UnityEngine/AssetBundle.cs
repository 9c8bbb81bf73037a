// Stand-in for Unity's engine: AssetBundle, reading this stand-in's own plain text bundle (UTF-8, one directive a
// line, '#' starts a comment, PATH is a child path like "a/b" or "." for the prefab's root):
//   bundle NAME                           names the bundle (first directive; one loaded bundle per name)
//   prefab NAME                           starts a prefab: an empty GameObject NAME
//   object PATH [active|inactive]         makes a child (and missing parents) by path
//   component PATH TypeName               adds a component, the type found by name in every loaded assembly
//   field PATH TypeName MEMBER VALUE      sets a public field or property of that component: int, long, float,
//                                         double, bool, string (rest of line), enum (name), Vector2/3, Color
//   position|rotation|scale PATH x y z    local position, Euler angles, scale
// Loaded prefabs sit under an inactive holder, so none wakes until it is instantiated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        readonly Dictionary<string, GameObject> m_assets = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        GameObject m_holder;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var lines = Encoding.UTF8.GetString(binary ?? new byte[0]).Split('\n')
                .Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0 || !lines[0].StartsWith("bundle "))
            {
                Debug.LogError("Failed to decompress data for the AssetBundle 'Memory'.");
                return null;
            }
            var name = lines[0].Substring(7).Trim();
            s_loaded.RemoveAll(b => !b);
            if (s_loaded.Any(b => b.name == name))
            {
                Debug.LogError("The AssetBundle 'Memory' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { name = name };
            bundle.m_holder = new GameObject("AssetBundle " + name);
            bundle.m_holder.SetActive(false);
            GameObject root = null;
            for (int n = 1; n < lines.Count; n++)
            {
                var w = lines[n].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (w[0] == "prefab")
                    {
                        root = new GameObject(w[1]);
                        root.transform.SetParent(bundle.m_holder.transform, false);
                        bundle.m_assets[w[1]] = root;
                        continue;
                    }
                    if (root == null) throw new FormatException("no prefab started");
                    var go = At(root, w[1], w[0] == "object");
                    switch (w[0])
                    {
                        case "object": go.SetActive(w.Length < 3 || w[2] != "inactive"); break;
                        case "position": go.transform.localPosition = V3(w, 2); break;
                        case "rotation": go.transform.localEulerAngles = V3(w, 2); break;
                        case "scale": go.transform.localScale = V3(w, 2); break;
                        case "component":
                            var type = TypeOf(w[2]);
                            if (type != null) go.AddComponent(type);
                            else Debug.LogWarning("AssetBundle " + name + ": no component type " + w[2] + ", skipped.");
                            break;
                        case "field":
                            var t = TypeOf(w[2]);
                            var c = t != null ? go.GetComponent(t) : null;
                            if (c == null) { Debug.LogWarning("AssetBundle " + name + ": no " + w[2] + " on " + w[1] + " for " + w[3] + ", skipped."); break; }
                            var rest = string.Join(" ", w.Skip(4));
                            var f = t.GetField(w[3], BindingFlags.Public | BindingFlags.Instance);
                            var p = f == null ? t.GetProperty(w[3], BindingFlags.Public | BindingFlags.Instance) : null;
                            if (f != null) f.SetValue(c, Parse(f.FieldType, rest, w));
                            else if (p != null && p.CanWrite) p.SetValue(c, Parse(p.PropertyType, rest, w));
                            else Debug.LogWarning("AssetBundle " + name + ": " + w[2] + " has no public " + w[3] + ", skipped.");
                            break;
                        default: throw new FormatException("unknown directive " + w[0]);
                    }
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Debug.LogError("AssetBundle " + name + ", line '" + lines[n] + "': " + e.Message);
                }
            }
            s_loaded.Add(bundle);
            return bundle;
        }

        // The object at path under root; object lines create what is missing, others need it to exist.
        static GameObject At(GameObject root, string path, bool make)
        {
            var t = root.transform;
            foreach (var part in path.Split('/').Where(p => p.Length > 0 && p != "."))
            {
                var next = t.Find(part);
                if (next == null)
                {
                    if (!make) throw new FormatException("no object " + path);
                    next = new GameObject(part).transform;
                    next.SetParent(t, false);
                }
                t = next;
            }
            return t.gameObject;
        }

        static Type TypeOf(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(name, false);
                if (t == null)
                {
                    Type[] all;
                    try { all = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { all = e.Types.Where(x => x != null).ToArray(); }
                    t = all.FirstOrDefault(x => x.Name == name);
                }
                if (t != null && typeof(Component).IsAssignableFrom(t)) return t;
            }
            return null;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector3 V3(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));

        static object Parse(Type t, string rest, string[] w)
        {
            if (t == typeof(string)) return rest;
            if (t == typeof(bool)) return bool.Parse(w[4]);
            if (t == typeof(Vector3)) return V3(w, 4);
            if (t == typeof(Vector2)) return new Vector2(F(w[4]), F(w[5]));
            if (t == typeof(Color)) return new Color(F(w[4]), F(w[5]), F(w[6]), w.Length > 7 ? F(w[7]) : 1f);
            if (t.IsEnum) return Enum.Parse(t, w[4]);
            return Convert.ChangeType(w[4], t, CultureInfo.InvariantCulture);
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type)
        {
            if (!this) { Debug.LogError("AssetBundle has been unloaded."); return null; }
            // Unity also finds an asset by its path; the file name without folder and extension is the key here.
            var key = Path.GetFileNameWithoutExtension(name ?? "");
            if (!m_assets.TryGetValue(key, out var go) || !go) return null;
            return type.IsInstanceOfType(go) ? go : typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;
        }

        // false keeps what was loaded usable; true destroys it with the bundle.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) DestroyImmediate(m_holder);
            s_loaded.Remove(this);
            DestroyImmediate(this);
        }

        internal static void ForgetAll() => s_loaded.Clear();
    }
}
