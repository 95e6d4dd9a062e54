// Stand-in for the game's localization: plain, lets the plug-in run; not the game.
// Holds the words of the selected language by key; Localize replaces "$key" tokens.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

public class Localization
{
    private static Localization s_instance;

    private string m_language = "English";
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    // The game's own words that the plug-in and the portal show, per language.
    private static readonly Dictionary<string, Dictionary<string, string>> s_languages =
        new Dictionary<string, Dictionary<string, string>>
        {
            {
                "English", new Dictionary<string, string>
                {
                    { "piece_noaccess", "You have no access here" },
                    { "piece_portal", "Portal" },
                    { "piece_portal_description", "Travel between two portals of the same tag" },
                    { "piece_portal_tag", "Tag" },
                    { "piece_portal_target_found", "Connected" },
                    { "piece_portal_target_none", "No connection" },
                    { "piece_portal_settag", "Set tag" },
                    { "msg_noteleport", "You cannot teleport carrying some of these items" },
                    { "msg_portal_connected", "Portal connected" },
                    { "KEY_Use", "E" },
                    { "biome_none", "Unknown" },
                    { "biome_meadows", "Meadows" },
                    { "biome_blackforest", "Black Forest" },
                    { "biome_swamp", "Swamp" },
                    { "biome_mountain", "Mountain" },
                    { "biome_plains", "Plains" },
                    { "biome_mistlands", "Mistlands" },
                    { "biome_ashlands", "Ashlands" },
                    { "biome_deepnorth", "Deep North" },
                    { "biome_ocean", "Ocean" },
                    { "item_hammer", "Hammer" },
                    { "item_copperore", "Copper ore" },
                    { "piece_guardstone", "Ward" },
                }
            },
            {
                "German", new Dictionary<string, string>
                {
                    { "piece_noaccess", "Du hast hier keinen Zugang" },
                    { "piece_portal", "Portal" },
                    { "piece_portal_description", "Reise zwischen zwei Portalen mit gleichem Namen" },
                    { "piece_portal_tag", "Name" },
                    { "piece_portal_target_found", "Verbunden" },
                    { "piece_portal_target_none", "Keine Verbindung" },
                    { "piece_portal_settag", "Namen setzen" },
                    { "msg_noteleport", "Mit einigen dieser Gegenstände kannst du nicht teleportieren" },
                    { "msg_portal_connected", "Portal verbunden" },
                    { "KEY_Use", "E" },
                    { "biome_none", "Unbekannt" },
                    { "biome_meadows", "Wiesen" },
                    { "biome_blackforest", "Schwarzwald" },
                    { "biome_swamp", "Sumpf" },
                    { "biome_mountain", "Berge" },
                    { "biome_plains", "Ebenen" },
                    { "biome_mistlands", "Nebellande" },
                    { "biome_ashlands", "Aschelande" },
                    { "biome_deepnorth", "Tiefer Norden" },
                    { "biome_ocean", "Ozean" },
                    { "item_hammer", "Hammer" },
                    { "item_copperore", "Kupfererz" },
                    { "piece_guardstone", "Schutzstein" },
                }
            },
        };

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
                s_instance.SetupLanguage();
            }
            return s_instance;
        }
    }

    public string GetSelectedLanguage() => m_language;

    // Loads the words of the selected language, English for any key it lacks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage()
    {
        m_words.Clear();
        // Words come only from the fixed table above, with English and German and a few dozen
        // keys, so any other key stays as a raw "$key" token and any other language falls back to
        // English; the game's localization covers all of its text in many languages.
        foreach (KeyValuePair<string, string> p in s_languages["English"]) AddWord(p.Key, p.Value);
        if (m_language != "English" && s_languages.TryGetValue(m_language, out Dictionary<string, string> own))
            foreach (KeyValuePair<string, string> p in own) AddWord(p.Key, p.Value);
    }

    // Stand-in only: the player picks another language; its words are loaded again.
    public void SetLanguage(string language)
    {
        m_language = string.IsNullOrEmpty(language) ? "English" : language;
        SetupLanguage();
    }

    private void AddWord(string key, string text)
    {
        m_words[key] = text;
    }

    // Each "$key" token (letters, digits, '_') is replaced by its word; unknown keys stay as
    // they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        StringBuilder sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c != '$')
            {
                sb.Append(c);
                i++;
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            if (key.Length > 0 && m_words.TryGetValue(key, out string word)) sb.Append(word);
            else sb.Append(text, i, end - i);
            i = end;
        }
        return sb.ToString();
    }

    // The world's end: the next read starts fresh in English.
    internal static void ResetInstance()
    {
        s_instance = null;
    }
}
