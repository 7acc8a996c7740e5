// Stand-in for the game's own assemblies: Localization, which swaps "$key" words in a text for the translations it holds.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization m_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization();
            return m_instance;
        }
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    // A word with no translation is left as it was written.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$(\w+)", m =>
        {
            string translated;
            return m_translations.TryGetValue(m.Groups[1].Value, out translated) ? translated : m.Value;
        });
    }
}
