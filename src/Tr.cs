using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using VLocalization = Localization;   // Valheim's own

namespace Worldgate
{
    // The text the player reads, in their own language. English comes from an embedded
    // English.txt; other languages from Translations/<language>.txt next to the plugin, falling
    // back to English for every key they lack. All words are also added to Valheim's own
    // localization under a wg_ prefix.
    internal static class Tr
    {
        // our words by key: the English ones, and those of the current language over them
        private static Dictionary<string, string> english, current;
        private static string language;
        private static VLocalization setup;

        // the language selected in the game, English before localization is set up
        private static string LanguageOf(VLocalization l) =>
            l == null ? "English" : l.GetSelectedLanguage();
        /// <summary>
        /// Once Load has recorded a localization, it is used in preference to the current instance.
        /// </summary>
        public static string Language => LanguageOf(setup ?? VLocalization.instance);
        /// <summary>
        /// Looked up by reflection. If it is not found, registration with the game's localization
        /// is skipped.
        /// </summary>
        private static readonly MethodInfo AddWord = AccessTools.Method(typeof(VLocalization), "AddWord",
            new[] { typeof(string), typeof(string) });

        // our own button names are shown in the player's language by a key, any other is shown
        // as it is
        private static readonly Dictionary<string, string> ButtonKeys = new Dictionary<string, string>
        {
            { "CLOSE", "close" }, { "RENAME", "rename" }, { "DISCONNECT", "disconnect" },
            { "DISTANCE", "distance" }, { "NAME", "name" }, { "ACTIVATE", "activate" },
            { "SHARE WITH +", "share_with" }, { "WARD", "ward" }, { "EVERYONE", "everyone" },
            { "MAKE PRIVATE", "make_private" }, { "KEEP SHARED", "keep_shared" },
            { "BACK", "back" }, { "MAKE DEFAULT", "default_set" }, { "MAP", "map" },
            { "RECENT", "recent" },
        };

        private static Dictionary<string, string> Parse(TextReader r)
        {
            var d = new Dictionary<string, string>();
            string l;
            while ((l = r.ReadLine()) != null)
            {
                l = l.Trim();
                int eq = l.IndexOf('=');
                // Skips empty lines, '#' comments, and lines with no key before '='. A later
                // duplicate key overrides an earlier one.
                if (l.Length == 0 || l[0] == '#' || eq < 1) continue;
                // Only the first '=' splits. For example, "a=b=c" gives key "a" and value "b=c".
                d[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
            return d;
        }

        public static void Load(VLocalization l = null)
        {
            if (l != null) setup = l;                              // every load that does not say, registers in the same one
            else if (setup == null) setup = VLocalization.instance;
            if (english == null)
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("English.txt"))
                using (var r = new StreamReader(s))
                    english = Parse(r);
            language = Language;
            // Starts from a copy of English, so a translation replaces only the keys it has and
            // the rest stay English.
            current = new Dictionary<string, string>(english);
            if (language != "English")
            {
                string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "Translations", language + ".txt");
                if (File.Exists(path))
                    using (var r = new StreamReader(path, System.Text.Encoding.UTF8))
                        foreach (KeyValuePair<string, string> p in Parse(r)) current[p.Key] = p.Value;
            }
            if (AddWord != null && setup != null)
                foreach (KeyValuePair<string, string> p in current)
                    AddWord.Invoke(setup, new object[] { "wg_" + p.Key, p.Value });
        }
        /// <summary>
        /// Reloads whenever the game's language differs from the one last loaded.
        /// </summary>
        private static void Ensure() { if (current == null || language != Language) Load(); }

        public static string T(string key, params string[] words)
        {
            Ensure();
            // An unknown key is shown as the key itself.
            if (!current.TryGetValue(key, out string s)) s = key;
            for (int i = 0; i < words.Length; i++) s = s.Replace("{" + i + "}", words[i]);
            return s;
        }

        // As in Valheim's ALL CAPS buttons.
        public static string U(string key, params string[] words) => T(key, words).ToUpperInvariant();

        // One of our own buttons in the player's language; any other label is left as it is.
        public static string ButtonLabel(string id) =>
            !ButtonKeys.TryGetValue(id, out string key) ? id : U(key);
    }

    // on every language switch of the game our words are loaded and registered again
    [HarmonyPatch(typeof(VLocalization), "SetupLanguage")]
    internal static class ReloadText
    {
        private static void Postfix(VLocalization __instance) => Tr.Load(__instance);
    }
}
