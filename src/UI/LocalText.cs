/*
 * Translates menu text using an embedded tab-separated table. The first column holds the Spanish
 * source text and each other column holds one language. The column is chosen from the game's
 * current language; if the game's language API cannot be loaded, it falls back permanently to the
 * system UI culture. Text is matched whole first, then by its longest leading and trailing
 * fragments. Key names, equipment subtitles and format templates get their own handling before
 * reaching the same lookup. Column numbers also index Cultures, so the table's columns must follow
 * that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using TeamCherry.Localization;
using UnityEngine;

namespace Cyrorix.Silksong.UI
{
    internal static class LocalText
    {
        /// <summary>
        /// Every table row, keyed by its first cell. A duplicate key or header name makes the
        /// static constructor throw.
        /// </summary>
        private static readonly Dictionary<string, string[]> Rows =
            new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// Rows whose key is longer than five characters and starts or ends with whitespace, sorted
        /// longest first so the first match found is always the longest.
        /// </summary>
        private static readonly List<KeyValuePair<string, string[]>> Fragments =
            new List<KeyValuePair<string, string[]>>();
        /// <summary>
        /// Maps header names to column numbers, matched case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, int> Columns =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps key names, spelled with and without spaces, to the Spanish labels that serve as
        /// table keys.
        /// </summary>
        private static readonly Dictionary<string, string> KeyLabels =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["LeftAlt"] = "Alt izq.", ["Left Alt"] = "Alt izq.",
                ["RightAlt"] = "Alt der.", ["Right Alt"] = "Alt der.",
                ["UpArrow"] = "Flecha arriba", ["Up Arrow"] = "Flecha arriba",
                ["DownArrow"] = "Flecha abajo", ["Down Arrow"] = "Flecha abajo",
                ["LeftArrow"] = "Flecha izquierda", ["Left Arrow"] = "Flecha izquierda",
                ["RightArrow"] = "Flecha derecha", ["Right Arrow"] = "Flecha derecha",
                ["Backspace"] = "Retroceso", ["Return"] = "Intro", ["Enter"] = "Intro",
                ["Delete"] = "Supr.", ["PageUp"] = "Repág.",
                ["Page Up"] = "Repág.", ["PageDown"] = "Avpág.", ["Page Down"] = "Avpág.",
                ["Home"] = "Inicio", ["End"] = "Fin", ["Insert"] = "Ins.",
                ["CapsLock"] = "Bloq. mayús.", ["Caps Lock"] = "Bloq. mayús.",
                ["Space"] = "Espacio", ["Left Shift"] = "Mayús izq.",
                ["Right Shift"] = "Mayús der.", ["Left Ctrl"] = "Ctrl izq.",
                ["Right Ctrl"] = "Ctrl der.", ["NumPadEnter"] = "Intro num.",
                ["Numpad Enter"] = "Intro num.", ["Numpad Period"] = "Num ."
            };
        private static readonly string[] Cultures =
        {
            "es-ES", "en-US", "fr-FR", "it-IT", "de-DE", "ja-JP", "ko-KR", "pt-BR", "ru-RU",
            "zh-CN", "zh-TW"
        };
        /// <summary>
        /// lastLanguage caches the game language that was last resolved, and column holds its
        /// column, starting at 1.
        /// </summary>
        private static int lastLanguage = -1, column = 1;
        private static bool languageApiUnavailable;

        static LocalText()
        {
            using (Stream stream = typeof(LocalText).Assembly.GetManifestResourceStream(
                "SilksongCyrorix.Localization.tsv") ??
                throw new InvalidDataException("Embedded menu localization was missing."))
            using (StreamReader reader = new StreamReader(stream))
            {
                string[] header = reader.ReadLine().Split('\t');
                for (int i = 0; i < header.Length; i++) Columns.Add(header[i], i);
                string cells;
                while ((cells = reader.ReadLine()) != null)
                {
                    string[] row = cells.Split('\t');
                    Rows.Add(row[0], row);
                    string key = row[0];
                    if (key.Length > 5 && (char.IsWhiteSpace(key[0]) ||
                        char.IsWhiteSpace(key[key.Length - 1])))
                        Fragments.Add(new KeyValuePair<string, string[]>(key, row));
                }
                Fragments.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            }
        }

        internal static IEnumerable<string> Keys { get { return Rows.Keys; } }
        internal static bool HasKey(string key) { return Rows.ContainsKey(key); }

        private static int CurrentColumn
        {
            get
            {
                // Once the game API has failed, the column resolved from the OS culture is reused
                // without trying the API again.
                if (languageApiUnavailable) return column;
                try { return GameLanguageColumn(); }
                catch (Exception exception)
                    when (exception is MissingMemberException ||
                        exception is TypeLoadException ||
                        exception is FileNotFoundException ||
                        exception is TypeInitializationException)
                {
                    // A changed or version-specific game API cannot stop the menus.
                    languageApiUnavailable = true;
                    return column = Resolve(System.Globalization.CultureInfo.CurrentUICulture.Name);
                }
            }
        }

        private static int GameLanguageColumn()
        {
            LanguageCode language = Language.CurrentLanguage();
            // Resolve runs only when the game's language changes.
            if ((int) language != lastLanguage)
            {
                lastLanguage = (int) language;
                column = Resolve(language.ToString());
            }
            return column;
        }

        private static int Resolve(string language)
        {
            // Header names use underscores, so "pt-BR" is looked up as "pt_BR". Traditional
            // Chinese, Hong Kong and Macau codes map to ZH_TW. Otherwise the part before the first
            // underscore is tried, so "fr_CA" falls back to an "fr" column if the header has one,
            // and anything else gets EN. The header must contain EN and ZH_TW, or those lookups
            // throw.
            string key = language.Replace('-', '_');
            int found;
            if (Columns.TryGetValue(key, out found)) return found;
            if (key.Equals("ZH_Hant", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("ZH_HK", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("ZH_MO", StringComparison.OrdinalIgnoreCase))
                return Columns["ZH_TW"];
            int regionSeparator = key.IndexOf('_');
            int languageClass;
            if (regionSeparator >= 0 &&
                Columns.TryGetValue(key.Substring(0, regionSeparator), out languageClass))
                return languageClass;
            return Columns["EN"];
        }

        internal static string FontSample
        {
            get
            {
                // Returns a few characters in the script of the current column. Columns 5, 6, 8, 9
                // and 10 follow Cultures (Japanese, Korean, Russian, simplified and traditional
                // Chinese); every other column gets accented Latin letters.
                switch (CurrentColumn)
                {
                    case 5: return "遊設定あア";
                    case 6: return "한글설정";
                    case 8: return "Играёж";
                    case 9: return "设置远线";
                    case 10: return "設定遠線";
                    default: return "ñéÅß";
                }
            }
        }

        internal static string T(string text) { return Translate(text, CurrentColumn); }
        internal static string Translate(string text, string language)
        {
            return Translate(text, Resolve(language));
        }
        internal static string Binding(string label)
        {
            return Binding(label, CurrentColumn);
        }
        internal static string Binding(string label, string language)
        {
            return Binding(label, Resolve(language));
        }
        private static string Binding(string label, int index)
        {
            // Key names are first mapped to their Spanish label, so "LeftArrow" is looked up as
            // "Flecha izquierda". "Num " plus a single digit goes through the "Num {0}" template.
            // A chord such as "Left Ctrl + S" is split on " + " and each part is translated
            // recursively; parts with no entry stay unchanged.
            if (string.IsNullOrEmpty(label)) return label;
            string preferenceKey;
            string key = KeyLabels.TryGetValue(label, out preferenceKey) ? preferenceKey : label;
            string[] row;
            if (Rows.TryGetValue(key, out row)) return row[index];
            if (label.StartsWith("Num ", StringComparison.Ordinal) && label.Length == 5 && char.IsDigit(label[4]))
                return Format("Num {0}", index, new object[] { label[4] });
            if (!label.Contains(" + ")) return label;
            string[] parts = label.Split(new[] { " + " }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++) parts[i] = Binding(parts[i], index);
            return string.Join(" + ", parts);
        }

        internal static string UserError(string message,
            string fallback = "Error del mod. Consulta el informe para ver los detalles.")
        {
            // Keeps the message only if it is a table key or begins or ends with a fragment, so
            // that it can still be translated later. Any other text is replaced by the fallback.
            if (HasKey(message)) return message;
            foreach (KeyValuePair<string, string[]> fragment in Fragments)
                if (message.StartsWith(fragment.Key, StringComparison.Ordinal) ||
                    message.EndsWith(fragment.Key, StringComparison.Ordinal)) return message;
            return fallback;
        }

        internal static string EquipmentSubtitle(string source)
        {
            return EquipmentSubtitle(source, CurrentColumn);
        }
        internal static string EquipmentSubtitle(string source, string language)
        {
            return EquipmentSubtitle(source, Resolve(language));
        }
        private static string EquipmentSubtitle(string source, int index)
        {
            // Column 0 is the Spanish source, so nothing needs translating.
            if (index == 0) return source;
            string[] parts = source.Split(new[] { " · " }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                int count;
                // Parts made of "Ranura" followed by a number are rebuilt from the "Ranura {0}"
                // template so that the count survives translation. "Ranura 3" becomes that
                // column's template formatted with 3.
                parts[i] = parts[i].StartsWith("Ranura ", StringComparison.Ordinal) &&
                    int.TryParse(parts[i].Substring("Ranura ".Length), out count)
                    ? Format("Ranura {0}", index, new object[] { count })
                    : Translate(parts[i], index);
            }
            return string.Join(" · ", parts);
        }
        private static string Translate(string text, int index)
        {
            if (index == 0 || string.IsNullOrEmpty(text)) return text;
            string[] exact;
            if (Rows.TryGetValue(text, out exact)) return exact[index];
            // Because Fragments is sorted longest first, the first prefix match and the first
            // suffix match found are the longest ones.
            KeyValuePair<string, string[]>? longestPrefix = null, longestSuffix = null;
            foreach (KeyValuePair<string, string[]> fragment in Fragments)
            {
                if (longestPrefix == null && text.StartsWith(fragment.Key, StringComparison.Ordinal))
                    longestPrefix = fragment;
                if (longestSuffix == null && text.EndsWith(fragment.Key, StringComparison.Ordinal))
                    longestSuffix = fragment;
                if (longestPrefix != null && longestSuffix != null) break;
            }
            int prefix = longestPrefix == null ? 0 : longestPrefix.Value.Key.Length;
            int suffixStart = text.Length - (longestSuffix == null ? 0 : longestSuffix.Value.Key.Length);
            // The text is left untranslated when the prefix and suffix overlap or when nothing
            // matches. If the table had a fragment "Cargando " (9 characters), "Cargando mapa"
            // would give prefix 9 and suffixStart 13, producing that fragment's translation
            // followed by the untouched "mapa".
            if (prefix > suffixStart || (longestPrefix == null && longestSuffix == null)) return text;
            return (longestPrefix == null ? null : longestPrefix.Value.Value[index]) +
                text.Substring(prefix, suffixStart - prefix) +
                (longestSuffix == null ? null : longestSuffix.Value.Value[index]);
        }

        internal static string Format(string template, string language, params object[] values)
        {
            return Format(template, Resolve(language), values);
        }
        private static string Format(string template, int index, object[] values)
        {
            // The template is translated first and then formatted with the culture of the same
            // column, so numbers follow the conventions of the target language.
            return string.Format(CultureInfo.GetCultureInfo(Cultures[index]),
                Translate(template, index), values);
        }

        internal static string F(string template, params object[] values)
        {
            return Format(template, CurrentColumn, values);
        }

        internal static void Label(Rect r, string text, GUIStyle style)
        { GUI.Label(r, T(text), style); }
        /// <summary>
        /// Both text and tooltip are translated and the image is kept. Null or empty strings pass
        /// through unchanged.
        /// </summary>
        internal static void Label(Rect r, GUIContent text, GUIStyle style)
        {
            GUI.Label(r, new GUIContent(T(text.text), text.image, T(text.tooltip)), style);
        }
        internal static void LayoutLabel(string text, params GUILayoutOption[] options)
        { GUILayout.Label(T(text), options); }
        internal static void LayoutLabel(string text, GUIStyle style,
            params GUILayoutOption[] options)
        { GUILayout.Label(T(text), style, options); }
        internal static void LayoutLabel(GUIContent text, GUIStyle style,
            params GUILayoutOption[] options)
        {
            GUILayout.Label(new GUIContent(T(text.text), text.image, T(text.tooltip)),
                style, options);
        }
    }
}
