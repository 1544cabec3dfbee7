/*
 * Defines the languages the application offers, each with a code, a culture name and a native
 * display name, and maps a user-supplied code or culture name to one of them. TryGet first looks
 * for a direct match and then falls back to the two-letter language of a parsed culture.
 * GetOrDefault returns Polish when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NORNEZO.Localization
{
    public sealed class SupportedLanguage
    {
        public string Code { get; }

        public string CultureName { get; }

        public string NativeName { get; }

        public SupportedLanguage(string code, string cultureName, string nativeName)
        {
            Code = code;
            CultureName = cultureName;
            NativeName = nativeName;
        }

        /// <summary>
        /// Returning NativeName makes lists that have no display path show "Polski" or "English".
        /// </summary>
        public override string ToString() => NativeName;
    }

    public static class SupportedLanguages
    {
        public const string DefaultCode = "pl";

        public static IReadOnlyList<SupportedLanguage> All { get; } = new List<SupportedLanguage>
        {
            new SupportedLanguage("pl", "pl", "Polski"),
            new SupportedLanguage("en", "en", "English")
        };

        /// <summary>
        /// Searches All on every access and throws InvalidOperationException if DefaultCode is
        /// missing from the list.
        /// </summary>
        public static SupportedLanguage Default => All.First(language => language.Code == DefaultCode);

        public static bool TryGet(string? codeOrCultureName, out SupportedLanguage? language)
        {
            language = null;
            if (string.IsNullOrWhiteSpace(codeOrCultureName))
            {
                return false;
            }

            language = All.FirstOrDefault(candidate =>
                string.Equals(candidate.Code, codeOrCultureName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate.CultureName, codeOrCultureName, StringComparison.OrdinalIgnoreCase));
            if (language is not null)
            {
                return true;
            }

            // Fallback: "en-US" matches neither field directly, but its culture's two-letter name
            // "en" selects English. "de-DE" yields "de", which matches nothing, and an unknown
            // name throws CultureNotFoundException; both return false with language null.
            try
            {
                var culture = CultureInfo.GetCultureInfo(codeOrCultureName);
                language = All.FirstOrDefault(candidate => string.Equals(candidate.Code, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase));
            }
            catch (CultureNotFoundException)
            {
                return false;
            }

            return language is not null;
        }

        /// <summary>
        /// Null, blank and unmatched input all yield Default.
        /// </summary>
        public static SupportedLanguage GetOrDefault(string? codeOrCultureName) =>
            TryGet(codeOrCultureName, out SupportedLanguage? language) && language is not null ? language : Default;
    }
}
