// Stand-in for the game's Localization: words by key for the selected language, and Localize replacing every $key token.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization m_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    public bool SetupLanguage(string language)
    {
        m_language = language;
        // This stub only clears the table and reports success, unlike the game, which loads the
        // texts of the chosen language here, so every $key stays as [key] until AddWord fills it.
        m_translations.Clear();
        return true;
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public void AddWord(string key, string text)
    {
        m_translations[key] = text;
    }

    public Dictionary<string, string> GetStrings()
    {
        return m_translations;
    }

    public string Translate(string word)
    {
        if (word.StartsWith("KEY_"))
        {
            return ZInput.instance.GetBoundKeyString(word.Substring(4));
        }
        return m_translations.TryGetValue(word, out string text) ? text : "[" + word + "]";
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        StringBuilder sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                sb.Append(text[i++]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
            {
                end++;
            }
            if (end == i + 1)
            {
                sb.Append(text[i++]);
                continue;
            }
            sb.Append(Translate(text.Substring(i + 1, end - i - 1)));
            i = end;
        }
        return sb.ToString();
    }
}
