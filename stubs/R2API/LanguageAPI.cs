// Stand-in for the R2API modding library's language module (R2API.LanguageAPI): adds tokens to the
// game's language table, for the fallback language or for a named one (e.g. "pt-BR").
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";

        /// <summary>Adds (or replaces) a token in the fallback language, used when the current one lacks it.</summary>
        public static void Add(string key, string value) => Add(key, value, null);

        /// <summary>Adds (or replaces) a token in the named language.</summary>
        public static void Add(string key, string value, string language)
        {
            if (string.IsNullOrEmpty(key)) throw new System.ArgumentException("Empty language token", nameof(key));
            Language.SetString(language, key, value ?? string.Empty);
        }
    }
}
