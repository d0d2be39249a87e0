// Stand-in for R2API's LanguageAPI: stores a token's text for one language in the game's language table.
namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value, string language)
        {
            RoR2.Language.strings[language + "\n" + key] = value;
        }
    }
}
