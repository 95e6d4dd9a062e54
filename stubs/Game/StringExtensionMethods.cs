// Stand-in for the game's string helpers: plain, lets the plug-in run; not the game.
using System.Text.RegularExpressions;

public static class StringExtensionMethods
{
    // A hash that is the same on every machine and every run (32-bit FNV-1a over the characters).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }

    private static readonly Regex s_tags = new Regex("<[^<>]*>");

    // The text without its rich-text tags such as <color=red> or </b>.
    public static string RemoveRichTextTags(this string str)
    {
        return s_tags.Replace(str, "");
    }
}
