/*
 * Loads tab-separated translation tables embedded in the assembly and answers text lookups in one
 * chosen language, falling back to English and then to the caller's own text. Initialize binds the
 * Language setting, loads the tables, picks the language and picks it again whenever the setting
 * changes. With "Auto", the game's language is read lazily: T retries on each lookup until the
 * game's Localization object is available, and until then lookups use whatever _language last
 * held, initially English.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace BrareVia
{
    internal static class EternalLocalization
    {
        /// <summary>
        /// _autoResolved stays false while Auto still waits for the game language, which is what
        /// keeps T retrying.
        /// </summary>
        private static bool _autoRequested, _autoResolved;
        /// <summary>
        /// Outer keys are language codes such as "de"; both these and the inner string keys compare
        /// case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static string _language = "en";

        internal static ConfigEntry<string> Language;
        internal static string CurrentLanguage => _language;

        internal static void Initialize(ConfigFile config)
        {
            // ConfigText runs here before LoadTables, so Tables is still empty and the description
            // comes out as the English text.
            Language = config.Bind("Localization", "Language", "Auto",
                new ConfigDescription(
                    ConfigText("Language used by Eternal's translated interface. Auto follows the game's language when supported; otherwise English is used."),
                    new AcceptableValueList<string>("Auto", "English", "German", "French", "Spanish", "Portuguese (Brazil)", "Russian", "Polish", "Chinese (Simplified)")));
            // Must precede ApplyLanguage, which checks Tables to decide whether the chosen code
            // has a table.
            LoadTables();
            ApplyLanguage();
            Language.SettingChanged += (_, __) => ApplyLanguage();
        }

        private static void LoadTables()
        {
            // Any exception ends the whole loop, so resources after a failing one are skipped
            // while tables already stored remain.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                foreach (var resourceName in assembly.GetManifestResourceNames())
                {
                    if (!resourceName.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase) || !resourceName.Contains("Localization.")) continue;
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    using (var reader = new StreamReader(stream))
                    {
                        // The code is the last dot segment of the name without ".tsv", so
                        // "BrareVia.Localization.de.tsv" gives "de".
                        var language = Path.GetFileNameWithoutExtension(resourceName).Split('.').Length > 1 ? Path.GetFileNameWithoutExtension(resourceName).Split('.')[Path.GetFileNameWithoutExtension(resourceName).Split('.').Length - 1] : "en";
                        var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // The value is everything after the first tab, so later tabs stay in
                            // the text; a literal \n becomes a newline, and a repeated key
                            // overwrites the earlier one.
                            if (line.Length == 0 || line[0] == '#') continue;
                            var separator = line.IndexOf('\t');
                            if (separator <= 0) continue;
                            table[line.Substring(0, separator)] = line.Substring(separator + 1).Replace("\\n", "\n");
                        }
                        // A second resource ending in the same code replaces the first table.
                        Tables[language] = table;
                    }
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log?.LogWarning("Localization tables could not be loaded: " + ex.Message); }
        }

        private static void ApplyLanguage()
        {
            var requested = Language?.Value ?? "Auto";
            _autoRequested = string.Equals(requested, "Auto", StringComparison.OrdinalIgnoreCase);
            // A fixed language leaves nothing to resolve, so resolution is marked done at once.
            _autoResolved = !_autoRequested;
            if (_autoRequested)
            {
                ResolveGameLanguage();
                return;
            }
            var selected = ToCode(requested);
            // For example "German" gives "de"; without a "de" table English is used and the log
            // adds the fallback note.
            _language = Tables.ContainsKey(selected) ? selected : "en";
            BrareViaPlugin.Log?.LogInfo("Eternal localization: " + _language + (selected == _language ? "" : " (English fallback)"));
        }

        private static void ResolveGameLanguage()
        {
            if (!_autoRequested || _autoResolved) return;
            string gameLanguage = null;
            // An exception, or a Localization instance that is not there yet, returns with
            // _autoResolved still false, so the next T call tries again.
            try
            {
                if (Localization.instance == null) return;
                var method = Localization.instance.GetType().GetMethod("GetSelectedLanguage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Without GetSelectedLanguage, resolution ends on English and is never retried.
                if (method == null)
                {
                    _autoResolved = true;
                    _language = "en";
                    return;
                }
                gameLanguage = method.Invoke(Localization.instance, null) as string;
            }
            catch { return; }
            var selected = ToCode(gameLanguage);
            _language = Tables.ContainsKey(selected) ? selected : "en";
            _autoResolved = true;
            BrareViaPlugin.Log?.LogInfo("Eternal localization: " + _language + (selected == _language ? "" : " (English fallback)"));
        }

        private static string ToCode(string language)
        {
            // The first matching rule wins: "pt-BR" matches "pt" and gives "pt-br", and "Chinese
            // (Simplified)" contains "chinese" and gives "zh-cn"; anything unmatched gives "en".
            if (string.IsNullOrWhiteSpace(language)) return "en";
            var normalized = language.Trim().ToLowerInvariant();
            if (normalized == "auto") return "auto";
            if (IsCode(normalized, "de") || normalized.Contains("german")) return "de";
            if (IsCode(normalized, "fr") || normalized.Contains("french")) return "fr";
            if (IsCode(normalized, "es") || normalized.Contains("spanish")) return "es";
            if (IsCode(normalized, "pt") || normalized.Contains("portuguese")) return "pt-br";
            if (IsCode(normalized, "ru") || normalized.Contains("russian")) return "ru";
            if (IsCode(normalized, "pl") || normalized.Contains("polish")) return "pl";
            if (IsCode(normalized, "zh") || normalized.Contains("chinese")) return "zh-cn";
            return "en";
        }

        private static bool IsCode(string normalized, string code)
        {
            // A bare code or one followed by "-" or "_" matches, so "de_DE" matches "de" but "dem"
            // does not.
            return normalized == code || normalized.StartsWith(code + "-") || normalized.StartsWith(code + "_");
        }

        internal static string ConfigText(string englishFallback)
        {
            if (string.IsNullOrEmpty(englishFallback)) return englishFallback ?? "";
            unchecked
            {
                // This is the 32-bit FNV-1a hash over the UTF-8 bytes, giving a key such as
                // "cfg.auto." plus eight lowercase hex digits; any edit to the English text
                // changes the key, so its old translation no longer applies.
                uint hash = 2166136261u;
                foreach (var value in System.Text.Encoding.UTF8.GetBytes(englishFallback)) { hash ^= value; hash *= 16777619u; }
                return T("cfg.auto." + hash.ToString("x8", System.Globalization.CultureInfo.InvariantCulture), englishFallback);
            }
        }

        internal static string F(string key, string fallback, params object[] args)
        {
            var text = T(key, fallback);
            // If formatting throws, for example on a placeholder index beyond args, the
            // unformatted text is returned.
            try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, text, args ?? new object[0]); }
            catch { return text; }
        }

        internal static string T(string key, string fallback = null)
        {
            if (_autoRequested && !_autoResolved) ResolveGameLanguage();
            if (string.IsNullOrEmpty(key)) return fallback ?? "";
            // Lookup order is the current language, then English, then fallback, then the key
            // itself; empty values count as missing.
            if (Tables.TryGetValue(_language, out var table) && table.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value)) return value;
            if (Tables.TryGetValue("en", out var english) && english.TryGetValue(key, out var fallbackValue) && !string.IsNullOrEmpty(fallbackValue)) return fallbackValue;
            return fallback ?? key;
        }
    }
}
