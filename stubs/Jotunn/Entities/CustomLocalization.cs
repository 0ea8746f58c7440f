// Stand-in for Jotunn's CustomLocalization: a mod's texts by language and key, handed to the game's Localization.
using System.Collections.Generic;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _translations =
            new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> localization)
        {
            AddTranslation(language, localization);
        }

        // A later text for the same key replaces the earlier one.
        public void AddTranslation(string language, Dictionary<string, string> localization)
        {
            if (!_translations.TryGetValue(language, out Dictionary<string, string> texts))
            {
                texts = new Dictionary<string, string>();
                _translations[language] = texts;
            }
            foreach (KeyValuePair<string, string> pair in localization)
            {
                texts[pair.Key] = pair.Value;
            }
            LocalizationManager.Instance.OnTranslationsAdded(language, localization);
        }

        public Dictionary<string, string> GetTranslations(string language)
        {
            return _translations.TryGetValue(language, out Dictionary<string, string> texts) ? texts : new Dictionary<string, string>();
        }

        public bool TryTranslate(string language, string key, out string text)
        {
            text = null;
            return _translations.TryGetValue(language, out Dictionary<string, string> texts) && texts.TryGetValue(key, out text);
        }
    }
}
