/*
 * Translates parameter texts by using the source text itself as the resource key for the current
 * UI culture. Null or blank text comes back unchanged, and text with no translation is returned as
 * is.
 */
using System.Globalization;
using System.Resources;

namespace NORNEZO.Localization
{
    public static class ParameterTextLocalizationService
    {
        private const string ResourceBaseName = "NORNEZO.Localization.ParameterStrings";
        private static readonly ResourceManager ResourceManager = new(ResourceBaseName, typeof(ParameterTextLocalizationService).Assembly);

        public static string GetString(string? sourceText)
        {
            if (string.IsNullOrWhiteSpace(sourceText)) return sourceText!;

            var value = ResourceManager.GetString(sourceText, CultureInfo.CurrentUICulture);
            return string.IsNullOrEmpty(value) ? sourceText : value;
        }
    }
}
