using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuestHeim
{
    /// <summary>
    /// Notice paper: parchment sheets inked in each kind's colour, the materials the board's slots
    /// wear and the notice item's bag icons. What it makes is cached until Forget.
    /// </summary>
    internal static class Paper
    {
        private const int SheetW = 120, SheetH = 152, IconSize = 64;

        private static readonly Dictionary<Kind, Texture2D> Sheets = new Dictionary<Kind, Texture2D>();
        private static readonly Dictionary<Kind, Material> Plain = new Dictionary<Kind, Material>();
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public static Color Ink(Kind kind)
        {
            switch (kind)
            {
                case Kind.Kill: return new Color(0.62f, 0.12f, 0.10f);
                case Kind.Gather: return new Color(0.18f, 0.45f, 0.16f);
                case Kind.Trophy: return new Color(0.55f, 0.36f, 0.05f);
                default: return new Color(0.14f, 0.28f, 0.62f);
            }
        }

        /// <summary>
        /// A parchment mottled by noise from the seed, with the ink laid over it where coverage
        /// says. Coverage takes the texture's own rows, counting y up from the bottom of the sheet.
        /// </summary>
        public static Texture2D Compose(string name, int w, int h, float seed, Color ink, Func<int, int, float, float, float> coverage)
        {
            var paper = new Color(0.86f, 0.78f, 0.62f);
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float mottle = Mathf.PerlinNoise(seed + x * 0.06f, seed + y * 0.06f) * 0.7f
                        + Mathf.PerlinNoise(seed * 2f + x * 0.2f, y * 0.2f) * 0.3f;
                    var ground = Color.Lerp(paper * 0.82f, paper * 1.06f, mottle);
                    ground.a = 1f;
                    float cover = Mathf.Clamp01(coverage(x, y, (x + 0.5f) / w, (y + 0.5f) / h));
                    pixels[y * w + x] = Color.Lerp(ground, ink, cover);
                }
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// A copy of a material the scene's prefabs already use, wearing the texture. Null without
        /// a scene or such a material.
        /// </summary>
        public static Material MaterialWith(ZNetScene scene, string name, Texture2D texture)
        {
            var basis = BaseMaterial(scene);
            if (basis == null) return null;
            return new Material(basis) { name = name, mainTexture = texture };
        }

        private static Material BaseMaterial(ZNetScene scene)
        {
            if (scene == null) return null;
            foreach (var prefab in scene.m_prefabs)
            {
                var renderer = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                if (renderer != null && renderer.sharedMaterial != null) return renderer.sharedMaterial;
            }
            return null;
        }

        /// <summary>The plain paper of a kind: an exclamation mark in the kind's ink.</summary>
        public static Material For(Kind kind, ZNetScene scene)
        {
            if (Plain.TryGetValue(kind, out var made) && made != null) return made;
            var sheet = Sheet(kind, scene);
            made = sheet != null ? MaterialWith(scene, "questheim_paper_" + kind, sheet) : null;
            if (made != null) Plain[kind] = made;
            return made;
        }

        private static Texture2D Sheet(Kind kind, ZNetScene scene)
        {
            if (scene == null) return null;
            if (Sheets.TryGetValue(kind, out var sheet) && sheet != null) return sheet;
            return Sheets[kind] = Compose("questheim_paper_" + kind, SheetW, SheetH, 7.3f + (int)kind * 23.9f, Ink(kind), Exclamation);
        }

        // Rows count up: a bar from a fifth below the top down to near two fifths up the sheet,
        // narrowing as it goes down, and a dot under it.
        private static float Exclamation(int x, int y, float u, float v)
        {
            float dx = Mathf.Abs(u - 0.5f) * SheetW;
            float bar = v >= 0.38f && v <= 0.8f ? 7f - dx * (0.7f + (0.8f - v)) : -1f;
            float dot = 9f - Vector2.Distance(new Vector2(u * SheetW, v * SheetH), new Vector2(0.5f * SheetW, 0.24f * SheetH));
            return Mathf.Clamp01(Mathf.Max(bar, dot));
        }

        /// <summary>
        /// A square bag icon: the sheet fitted in, the rest transparent. Hunts get crossed marks in
        /// the top corner, done notices a tick in the bottom one.
        /// </summary>
        public static Sprite IconFromSheet(Texture2D sheet, string name, bool hunt, bool done)
        {
            var source = sheet.GetPixels();
            float fit = (float)IconSize / Mathf.Max(sheet.width, sheet.height);
            int shownW = Mathf.RoundToInt(sheet.width * fit), shownH = Mathf.RoundToInt(sheet.height * fit);
            int left = (IconSize - shownW) / 2, bottom = (IconSize - shownH) / 2;
            var pixels = new Color[IconSize * IconSize];
            var mark = new Color(0.35f, 0.05f, 0.05f);
            var tick = new Color(0.15f, 0.6f, 0.15f);
            for (int y = 0; y < IconSize; y++)
                for (int x = 0; x < IconSize; x++)
                {
                    int sx = x - left, sy = y - bottom;
                    var colour = sx < 0 || sy < 0 || sx >= shownW || sy >= shownH ? Color.clear
                        : source[Mathf.Min(sheet.height - 1, (int)(sy / fit)) * sheet.width + Mathf.Min(sheet.width - 1, (int)(sx / fit))];
                    // Rows count up: the top corner is at high y.
                    if (hunt && x >= 46 && y >= 46 && (Mathf.Abs(x - y) <= 1 || Mathf.Abs(x + y - 109) <= 1)) colour = mark;
                    if (done && (OnLine(x, y, 40, 14, 47, 7) || OnLine(x, y, 47, 7, 60, 24))) colour = tick;
                    pixels[y * IconSize + x] = colour;
                }
            var texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false) { name = name };
            texture.SetPixels(pixels);
            texture.Apply();
            var sprite = Sprite.Create(texture, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        // Within two pixels of the segment from (x0, y0) to (x1, y1).
        private static bool OnLine(int x, int y, float x0, float y0, float x1, float y1)
        {
            var a = new Vector2(x0, y0);
            var ab = new Vector2(x1, y1) - a;
            float t = Mathf.Clamp01(Vector2.Dot(new Vector2(x, y) - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(new Vector2(x, y), a + ab * t) <= 2f;
        }

        /// <summary>The plain icon of a kind, from its plain sheet.</summary>
        public static Sprite IconFor(Kind kind, ZNetScene scene, bool done)
        {
            string key = kind + "|" + done;
            if (Icons.TryGetValue(key, out var icon) && icon != null) return icon;
            var sheet = Sheet(kind, scene);
            if (sheet == null) return null;
            return Icons[key] = IconFromSheet(sheet, "questheim_icon_" + key, kind == Kind.Kill || kind == Kind.Trophy, done);
        }

        public static void Forget()
        {
            foreach (var material in Plain.Values) if (material != null) UnityEngine.Object.Destroy(material);
            foreach (var sheet in Sheets.Values) if (sheet != null) UnityEngine.Object.Destroy(sheet);
            foreach (var icon in Icons.Values)
                if (icon != null)
                {
                    UnityEngine.Object.Destroy(icon.texture);
                    UnityEngine.Object.Destroy(icon);
                }
            Plain.Clear();
            Sheets.Clear();
            Icons.Clear();
            Sketch.Forget();
        }
    }
}
