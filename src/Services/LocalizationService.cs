/*
 * Looks up display text by key in per-language JSON files in Resources/locales under the
 * application directory. The constructor picks a current language and loads it together with
 * English. Translate tries the current language, then English, then returns the key in brackets.
 * Each file is parsed once into a flat, cached table of dotted keys. SetLanguage switches the
 * current language and raises LanguageChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace DralaTra.Services
{
    public sealed class LocalizationService : ILocalizer
    {
        private const string DefaultLanguage = "en";
        public string CurrentLanguage { get; private set; } = DefaultLanguage;
        /// <summary>
        /// Maps a language code to its flattened key/value table; both levels ignore case. Once a
        /// language has an entry, even an empty one, its file is not read again.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _cache = new(StringComparer.OrdinalIgnoreCase);
        public event EventHandler? LanguageChanged;
        public string SystemLanguage { get; }
        private readonly string _basePath;

        public LocalizationService(string? preferredLanguage = null)
        {
            _basePath = Path.Combine(AppContext.BaseDirectory, "Resources", "locales");
            string systemLangCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            SystemLanguage = systemLangCode;

            // The preferred language wins only if its file exists; otherwise the system UI
            // language, otherwise "en". For example, "FR" with fr.json present gives "fr".
            if (!string.IsNullOrWhiteSpace(preferredLanguage) && HasLocale(preferredLanguage))
                CurrentLanguage = preferredLanguage.ToLowerInvariant();
            else if (HasLocale(systemLangCode))
                CurrentLanguage = systemLangCode;
            else
                CurrentLanguage = DefaultLanguage;

            // English is loaded first because Translate falls back to it for any key the current
            // language lacks.
            LoadLocaleIfNeeded(DefaultLanguage);
            LoadLocaleIfNeeded(CurrentLanguage);
        }

        public IEnumerable<string> GetLanguages()
        {
            if (!Directory.Exists(_basePath))
                yield break;
            // Enumeration is lazy, so each call rescans the directory and returns lowercased file
            // names.
            foreach (string file in Directory.EnumerateFiles(_basePath, "*.json", SearchOption.TopDirectoryOnly))
                yield return Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
        }

        public bool SetLanguage(string lang)
        {
            if (string.IsNullOrWhiteSpace(lang))
                return false;

            lang = lang.ToLowerInvariant();
            // Choosing the language already in use returns true without raising LanguageChanged.
            if (lang == CurrentLanguage)
                return true;
            if (!HasLocale(lang))
                return false;

            LoadLocaleIfNeeded(lang);
            CurrentLanguage = lang;
            // This is raised after CurrentLanguage is updated, so handlers read the new value.
            LanguageChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public string Translate(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return "[empty_key]";

            if (TryGet(CurrentLanguage, key, out var value))
                return value;
            if (TryGet(DefaultLanguage, key, out var fallback))
                return fallback;

            // A key missing from both tables comes back bracketed, e.g. "[menu.open]".
            return $"[{key}]";
        }

        public string Format(string key, params object[] args)
        {
            string template = Translate(key);
            try
            {
                // For example, "{0} files" with argument 3 gives "3 files". A placeholder index
                // beyond the supplied arguments throws the FormatException handled below.
                return string.Format(CultureInfo.CurrentUICulture, template, args);
            }
            catch (FormatException)
            {
                return template; // return raw template if formatting fails
            }
        }

        private bool HasLocale(string lang) => File.Exists(Path.Combine(_basePath, lang.ToLowerInvariant() + ".json"));

        private void LoadLocaleIfNeeded(string lang)
        {
            if (_cache.ContainsKey(lang))
                return;

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string file = Path.Combine(_basePath, lang + ".json");

            // A missing file, or a read or parse failure below, still caches an empty table. That
            // language then falls through to English on every lookup without retrying the file.
            if (!File.Exists(file))
            {
                _cache[lang] = dict;
                return;
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
                Flatten(string.Empty, doc.RootElement, dict);
            }
            catch (Exception ex) when
                (ex is IOException
                || ex is UnauthorizedAccessException
                || ex is JsonException)
            {
                // Fallback to empty dictionary on read or parse error
            }

            _cache[lang] = dict;
        }

        private bool TryGet(string lang, string key, out string value)
        {
            // Languages are loaded on first lookup, so a language never selected is still parsed
            // if a lookup asks for it.
            LoadLocaleIfNeeded(lang);
            if (_cache.TryGetValue(lang, out var dict) && dict.TryGetValue(key, out var v))
            {
                value = v;
                return true;
            }

            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Object properties join with "." and array items get "[index]". For example,
        /// {"menu":{"items":["Open"]}} stores "menu.items[0]" = "Open". A repeated key overwrites
        /// the earlier value.
        /// </summary>
        private static void Flatten(string prefix, JsonElement element, IDictionary<string, string> dict)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var prop in element.EnumerateObject())
                    {
                        Flatten(string.IsNullOrEmpty(prefix) ? prop.Name : prefix + "." + prop.Name, prop.Value, dict);
                    }
                    break;
                case JsonValueKind.Array:
                    int i = 0;
                    foreach (var item in element.EnumerateArray())
                    {
                        Flatten($"{prefix}[{i++}]", item, dict);
                    }
                    break;
                default:
                    dict[prefix] = element.ToString() ?? string.Empty;
                    break;
            }
        }
    }
}
