// Stand-in for the game (TeamCherry.Localization): only the members the plug-in calls; no rendering, physics or game logic.
using System.Collections.Generic;

namespace TeamCherry.Localization
{
    public enum LanguageCode { EN, DE, ES, FR, IT, JA, KO, PT, RU, ZH }

    /// <summary>The game's language setting and its sheets of localized keys, filled by the host or a test.</summary>
    public static class Language
    {
        static LanguageCode current = LanguageCode.EN;
        static readonly Dictionary<string, HashSet<string>> sheets = new Dictionary<string, HashSet<string>>();
        public static LanguageCode CurrentLanguage() => current;
        public static void SwitchLanguage(LanguageCode code) { current = code; }
        public static bool Has(string key, string sheet) => sheets.TryGetValue(sheet, out var keys) && keys.Contains(key);
        public static void Add(string sheet, string key) { if (!sheets.TryGetValue(sheet, out var keys)) sheets[sheet] = keys = new HashSet<string>(); keys.Add(key); }
    }
}
