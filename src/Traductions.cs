using System.Collections.Generic;
using System.Globalization;

namespace TamedHarpoon
{
    // The plug-in's texts, in French for a French culture and in English otherwise.
    public static class Traductions
    {
        // Key -> { English, French }.
        private static readonly Dictionary<string, string[]> textes = new Dictionary<string, string[]>
        {
            ["journal_charge"] = new[] { "{0} {1} loaded.", "{0} {1} chargé." },
        };

        // A null culture is the current UI culture; an unknown key comes back as it is.
        public static string Format(string cle, CultureInfo culture, params object[] valeurs)
        {
            culture = culture ?? CultureInfo.CurrentUICulture;
            if (!textes.TryGetValue(cle, out string[] texte))
                return cle;
            return string.Format(culture, texte[culture.TwoLetterISOLanguageName == "fr" ? 1 : 0], valeurs);
        }
    }
}
