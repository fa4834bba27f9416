/*
 * Translates Korean UI text into the selected language from a tab-separated table embedded in the
 * assembly. Each row has one column per entry of Codes, in that order, and column 0 is the Korean
 * key. That is why Text returns text unchanged for "ko". Text tries an exact row first, then
 * replaces every known fragment inside longer strings, caching results until the language changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace CraftSettings
{
    /// <summary>Resource-backed UI text.</summary>
    public static class L10n
    {
        public static readonly string[] Codes = { "ko", "en", "ja", "fr", "es", "de" };

        public static string Language { get; private set; }

        private static readonly Dictionary<string, string[]> entries = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        private static Regex fragments;

        static L10n()
        {
            Language = "en";
            using (var stream = typeof(L10n).Assembly.GetManifestResourceStream("CraftSettings.Translations"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    var columns = line.Split('\t');
                    // A row with the wrong column count throws from the static constructor, which
                    // leaves the whole class unusable.
                    if (columns.Length != 6)
                        throw new InvalidDataException("Translation columns: " + line);
                    entries[columns[0]] = columns;
                }
            }
            // Uses keys of three or more characters, longest first so the alternation prefers a
            // longer key over a shorter one it contains. Every match is a key, so the lookup in
            // Text cannot miss.
            fragments = new Regex(string.Join("|", entries.Keys.Where(k => k.Length >= 3)
                .OrderByDescending(k => k.Length).Select(Regex.Escape).ToArray()));
        }

        public static void SetLanguage(string code)
        {
            Language = Codes.Contains(code) ? code : "en";
            // Cached results belong to the previous language.
            cache.Clear();
        }

        public static void LoadPreference(string path)
        {
            SetLanguage(File.Exists(path) ? ConfigNode.Load(path).GetValue("language") : "en");
        }

        public static void SavePreference(string path, string code)
        {
            if (!Codes.Contains(code)) throw new ArgumentException("Unknown language code");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var node = new ConfigNode();
            node.AddValue("language", code);
            // The language changes only after the file has been saved.
            if (!node.Save(path)) throw new IOException(Text("설정 저장 실패"));
            SetLanguage(code);
        }

        public static string Text(string text)
        {
            if (string.IsNullOrEmpty(text) || Language == "ko")
                return text;
            string result;
            if (cache.TryGetValue(text, out result))
                return result;
            var index = Array.IndexOf(Codes, Language);
            string[] exact;
            result = entries.TryGetValue(text, out exact)
                ? exact[index]
                : fragments.Replace(text, match => entries[match.Value][index]);
            // Past 2048 entries the cache is emptied wholesale, bounding memory for generated
            // strings.
            if (cache.Count > 2048)
                cache.Clear();
            cache[text] = result;
            return result;
        }

        public static string[] Keys { get { return entries.Keys.ToArray(); } }
    }
}
