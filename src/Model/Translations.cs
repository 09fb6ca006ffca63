/*
 * Loads every translation once from an embedded CSV resource in the static constructor and serves
 * lookups in the language stored in AppSettings. ChangeLanguageTo saves the Language of the
 * dictionary GetDict returned, not the culture passed in, and hands that dictionary to the WPF
 * layer.
 */
using Zennorio.Translation3;
using System.Globalization;

namespace PortableLumberGrader.Model
{
    internal static class Translations
    {
        static Translations()
        {
            // The resource name is the namespace name plus ".translations.csv". Any failure here
            // surfaces as a TypeInitializationException on first use of the class.
            using (var stream = typeof(Translations).Assembly.GetManifestResourceStream($"{nameof(PortableLumberGrader)}.translations.csv"))
                AllTranslations = TranslationDictList.LoadFromCSV(stream);
        }

        public static TranslationDictList AllTranslations { get; }

        public static void ChangeLanguageTo(CultureInfo newLanguage)
        {
            var translations = AllTranslations.GetDict(newLanguage, true);
            AppSettings.Current.CurrentLanguage = translations.Language;
            Zennorio.WPF.Utils.WpfUtils.Translations.SetAppTranslations(translations);
        }

        internal static string Get(string category, string key)
        {
            var currLang = AppSettings.Current.CurrentLanguage;
            // Each lookup reads the current language again, so results follow later
            // ChangeLanguageTo calls.
            return AllTranslations.GetDict(currLang, true)[category, key, false];
        }

        internal static string Get(string key)
        {
            var currLang = AppSettings.Current.CurrentLanguage;
            return AllTranslations.GetDict(currLang, true)[key, false];
        }
    }
}
