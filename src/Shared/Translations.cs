using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;

namespace QuestHeim.Shared
{
    /// <summary>
    /// The plugin's texts. They ship as embedded files, one a language ("key = text" lines), and
    /// the game's selected language is used where its file has the key, English otherwise.
    /// </summary>
    internal static class Translations
    {
        private const string Fallback = "English";
        private static Dictionary<string, string> _english = new Dictionary<string, string>();
        private static Dictionary<string, string> _selected = new Dictionary<string, string>();

        public static void Load(BaseUnityPlugin plugin)
        {
            _english = Read(plugin.GetType().Assembly, Fallback) ?? new Dictionary<string, string>();
            var language = Localization.instance?.SelectedLanguage();
            _selected = (language != null && language != Fallback ? Read(plugin.GetType().Assembly, language) : null) ?? _english;
            // The $questheim_... words of pieces and items are localized by the game, so it is given
            // them, in the selected language where it has them.
            if (Localization.instance == null) return;
            foreach (var key in _english.Keys)
                Localization.instance.AddWord(key, T(key));
        }

        public static void Unload()
        {
            _english = new Dictionary<string, string>();
            _selected = _english;
        }

        /// <summary>
        /// The key's text with its {0}, {1}... filled in; the key itself when no file has it.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            if (!_selected.TryGetValue(key, out var text) && !_english.TryGetValue(key, out text)) return key;
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }

        private static Dictionary<string, string> Read(System.Reflection.Assembly assembly, string language)
        {
            using (var stream = assembly.GetManifestResourceStream("QuestHeim.Shared.Texts." + language + ".txt"))
            {
                if (stream == null) return null;
                var texts = new Dictionary<string, string>(StringComparer.Ordinal);
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int equals = line.IndexOf('=');
                        if (line.TrimStart().StartsWith("#") || equals <= 0) continue;
                        // "\n" in a text stands for a line break.
                        texts[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim().Replace("\\n", "\n");
                    }
                }
                return texts;
            }
        }
    }
}
