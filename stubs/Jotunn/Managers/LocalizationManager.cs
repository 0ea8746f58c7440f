// Stand-in for Jotunn's LocalizationManager: the mod's texts, added to the game's Localization for its language
// (English filling any gaps) whenever a language is set up and whenever texts are added.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private const string DefaultLanguage = "English";

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;

        // "$key" in the game's current language, or the mod's English text, or the word itself.
        public string TryTranslate(string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return word;
            }
            string key = word.StartsWith("$") ? word.Substring(1) : word;
            if (Localization.instance.GetStrings().TryGetValue(key, out string text))
            {
                return text;
            }
            return _localization.TryTranslate(DefaultLanguage, key, out text) ? text : word;
        }

        internal void OnTranslationsAdded(string language, Dictionary<string, string> texts)
        {
            Localization localization = Localization.instance;
            string selected = localization.GetSelectedLanguage();
            foreach (KeyValuePair<string, string> pair in texts)
            {
                if (language == selected)
                {
                    localization.AddWord(pair.Key, pair.Value);
                }
                else if (language == DefaultLanguage && !_localization.TryTranslate(selected, pair.Key, out _))
                {
                    localization.AddWord(pair.Key, pair.Value);
                }
            }
        }

        // The selected language's texts, and English for the keys it lacks.
        internal void AddWords(Localization localization, string language)
        {
            foreach (KeyValuePair<string, string> pair in _localization.GetTranslations(DefaultLanguage))
            {
                localization.AddWord(pair.Key, pair.Value);
            }
            if (language != DefaultLanguage)
            {
                foreach (KeyValuePair<string, string> pair in _localization.GetTranslations(language))
                {
                    localization.AddWord(pair.Key, pair.Value);
                }
            }
        }
    }
}
