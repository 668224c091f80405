// Stand-in for the game's Localization: strings by language, answered for the current language.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public static class Localization
{
    /// <summary>2052 Simplified Chinese, 1033 English, 1036 French.</summary>
    public static int CurrentLanguageLCID = 2052;

    private static readonly Dictionary<int, Dictionary<string, string>> strings = new Dictionary<int, Dictionary<string, string>>();

    public static void Set(int lcid, string key, string text)
    {
        if (!strings.TryGetValue(lcid, out Dictionary<string, string> table)) strings[lcid] = table = new Dictionary<string, string>();
        table[key] = text;
    }

    /// <summary>The string for key s in the current language; s itself when there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Translate(string s)
    {
        if (s != null && strings.TryGetValue(CurrentLanguageLCID, out Dictionary<string, string> table) && table.TryGetValue(s, out string text)) return text;
        return s;
    }
}
