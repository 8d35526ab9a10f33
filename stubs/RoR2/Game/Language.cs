// Stand-in for Risk of Rain 2's Language: one token table per language, shared with R2API's LanguageAPI.
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public readonly string name;
        public Language(string name) { this.name = name; }

        public static string currentLanguageName { get; set; } = "en";
        public static Language currentLanguage => Get(currentLanguageName);
        public static Language english => Get("en");

        public static Language Get(string languageName) => FindLanguageByName(languageName, true);
        public static Language FindLanguageByName(string languageName) => FindLanguageByName(languageName, false);
        private static Language FindLanguageByName(string languageName, bool create)
        {
            if (string.IsNullOrEmpty(languageName)) languageName = "en";
            if (!languages.TryGetValue(languageName, out Language l) && create) languages[languageName] = l = new Language(languageName);
            return l;
        }

        public static void SetToken(string token, string text) => SetToken(token, text, "en");
        public static void SetToken(string token, string text, string language)
        {
            if (string.IsNullOrEmpty(token)) return;
            Get(language).tokens[token] = text ?? "";
        }

        public string GetLocalizedStringByToken(string token)
        {
            if (token == null) return "";
            if (tokens.TryGetValue(token, out string s)) return s;
            if (name != "en" && english.tokens.TryGetValue(token, out s)) return s;
            return token;
        }
        public bool TokenIsRegistered(string token) => token != null && (tokens.ContainsKey(token) || english.tokens.ContainsKey(token));

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
        public static string GetString(string token, string language) => Get(language).GetLocalizedStringByToken(token);
        public static bool IsTokenInvalid(string token) => !currentLanguage.TokenIsRegistered(token);
    }
}
