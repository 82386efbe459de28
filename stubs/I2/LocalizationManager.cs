// Stand-in for I2 Localization (I2.Loc): languages and terms from the Resources TextAsset "I2Languages"; the language switches and is kept in PlayerPrefs.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace I2.Loc
{
    public class LanguageData
    {
        public string Name;
        public string Code;
    }

    public class TermData
    {
        public string Term;
        public string[] Languages;
    }

    public class LanguageSource
    {
        public List<LanguageData> mLanguages = new List<LanguageData>();
        public List<TermData> mTerms = new List<TermData>();

        public int GetLanguageIndex(string language) => mLanguages.FindIndex(l => l.Name == language);

        /// <summary>
        /// allowCategoryMistmatch is ignored: only an exact term name matches, whereas I2 can then
        /// match a term under another category.
        /// </summary>
        public TermData GetTermData(string term, bool allowCategoryMistmatch = false) => mTerms.Find(t => t.Term == term);
    }

    public static class LocalizationManager
    {
        const string languageKey = "I2 Language";
        static List<LanguageSource> s_sources;

        public static List<LanguageSource> Sources
        {
            get
            {
                if (s_sources == null)
                    s_sources = new List<LanguageSource> { load(Resources.Load<TextAsset>("I2Languages").text) };
                return s_sources;
            }
        }

        // {"languages":[{"name":"English","code":"en"},...],"terms":{"term":["English text",...],...}}
        static LanguageSource load(string json)
        {
            var data = JObject.Parse(json);
            var source = new LanguageSource();
            foreach (var language in data["languages"])
                source.mLanguages.Add(new LanguageData { Name = (string)language["name"], Code = (string)language["code"] });
            foreach (var term in ((JObject)data["terms"]).Properties())
                source.mTerms.Add(new TermData { Term = term.Name, Languages = term.Value.Select(t => (string)t).ToArray() });
            return source;
        }

        public static string CurrentLanguage
        {
            get
            {
                string language = PlayerPrefs.GetString(languageKey, "");
                return HasLanguage(language) ? language : Sources[0].mLanguages[0].Name;
            }
            set
            {
                if (!HasLanguage(value) || value == CurrentLanguage)
                    return;
                PlayerPrefs.SetString(languageKey, value);
                foreach (var localize in Object.FindObjectsOfType<Localize>())
                    localize.OnLocalize();
            }
        }

        /// <summary>
        /// LanguageCode is ignored; the code later read back comes from the language list, while I2
        /// keeps the code given.
        /// </summary>
        public static void SetLanguageAndCode(string LanguageName, string LanguageCode) => CurrentLanguage = LanguageName;

        public static List<string> GetAllLanguages() => Sources.SelectMany(s => s.mLanguages.Select(l => l.Name)).Distinct().ToList();

        public static bool HasLanguage(string Language) => Sources.Any(s => s.GetLanguageIndex(Language) >= 0);

        public static string GetLanguageCode(string Language) =>
            Sources.SelectMany(s => s.mLanguages).Where(l => l.Name == Language).Select(l => l.Code).FirstOrDefault() ?? "";

        public static List<string> GetTermsList() => Sources.SelectMany(s => s.mTerms.Select(t => t.Term)).Distinct().ToList();

        // A term that no source holds (or holds empty) translates to "", as the callers expect (SystemMessages falls back on Length == 0).
        public static string GetTermTranslation(string Term)
        {
            string language = CurrentLanguage;
            foreach (var source in Sources)
            {
                int index = source.GetLanguageIndex(language);
                var term = source.GetTermData(Term);
                if (index >= 0 && term != null && index < term.Languages.Length && !string.IsNullOrEmpty(term.Languages[index]))
                    return term.Languages[index];
            }
            return "";
        }
    }

    public static class ScriptLocalization
    {
        public static string Get(string Term) => LocalizationManager.GetTermTranslation(Term);
    }
}
