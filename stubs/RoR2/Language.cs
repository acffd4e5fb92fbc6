// Stand-in for the game's languages: token-to-text tables, the English and current language, and the change event.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        static readonly Dictionary<string, Language> languages = new();

        public readonly string name;
        readonly Dictionary<string, string> _strings = new();

        Language(string name) { this.name = name; }

        public static Language english { get; } = Find("en");
        public static Language currentLanguage { get; private set; }
        public static event Action onCurrentLanguageChanged;

        static Language Find(string languageName)
        {
            if (!languages.TryGetValue(languageName, out var language)) languages[languageName] = language = new Language(languageName);
            return language;
        }

        /// <summary>Makes the named language current and tells the listeners.</summary>
        public static void SetCurrentLanguage(string languageName)
        {
            currentLanguage = Find(languageName);
            onCurrentLanguageChanged?.Invoke();
        }

        public void SetStringByToken(string token, string localizedString) => _strings[token] = localizedString;

        bool TryGetLocalizedStringByToken(string token, out string result) => _strings.TryGetValue(token, out result);

        /// <summary>The current language's text, else English's, else the token itself.</summary>
        public static string GetString(string token)
        {
            if (token == null) return "";
            if (currentLanguage != null && currentLanguage.TryGetLocalizedStringByToken(token, out var text)) return text;
            return english.TryGetLocalizedStringByToken(token, out text) ? text : token;
        }
    }
}
