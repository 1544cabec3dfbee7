/*
 * Resolves UI text from the embedded Strings resources and keeps the chosen UI language in
 * per-user settings. Initialize turns the stored language code into the UI culture of the calling
 * thread and the default for new threads. GetString, Format, CopyStringsTo and the Loc markup
 * extension then read that culture through CultureInfo.CurrentUICulture. SavePreferredLanguage
 * only stores a code: PreferredLanguageCode reflects it at once, while CurrentLanguage stays on
 * the language applied by the last Initialize.
 */
using System.Configuration;
using System.Globalization;
using System.Resources;

namespace NORNEZO.Localization
{
    public static class LocalizationService
    {
        private const string ResourceBaseName = "NORNEZO.Localization.Strings";
        private static readonly ResourceManager ResourceManager = new(ResourceBaseName, typeof(LocalizationService).Assembly);
        private static SupportedLanguage _currentLanguage = SupportedLanguages.Default;

        public static SupportedLanguage CurrentLanguage => _currentLanguage;
        public static string PreferredLanguageCode => SupportedLanguages.GetOrDefault(LocalizationSettings.Default.UiLanguage).Code;

        public static void Initialize() => ApplyCulture(SupportedLanguages.GetOrDefault(LocalizationSettings.Default.UiLanguage));

        /// <summary>
        /// Rejects any code that SupportedLanguages.TryGet does not match before anything is saved,
        /// and stores the matched language's Code rather than the argument itself.
        /// </summary>
        public static void SavePreferredLanguage(string languageCode)
        {
            if (!SupportedLanguages.TryGet(languageCode, out var language))
                throw new ArgumentException("Unsupported UI language: " + languageCode, nameof(languageCode));

            LocalizationSettings.Default.UiLanguage = language.Code;
            LocalizationSettings.Default.Save();
        }

        /// <summary>
        /// Tries the current UI culture first, then the invariant culture, and finally returns the
        /// key in brackets, so a missing key "Save" shows as "[Save]" instead of failing; an empty
        /// resource value counts as missing too.
        /// </summary>
        public static string GetString(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("A localization key is required.", nameof(key));

            var value = ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
            if (!string.IsNullOrEmpty(value)) return value;
            value = ResourceManager.GetString(key, CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(value) ? "[" + key + "]" : value;
        }

        public static string Format(string key, params object?[] arguments) =>
            string.Format(CultureInfo.CurrentUICulture, GetString(key), arguments);

        // Puts every string of the current UI language into resources (the XAML reads them as {DynamicResource Key});
        // the neutral (Polish) strings come first, so a key missing from the language is still shown.
        public static void CopyStringsTo(System.Collections.IDictionary resources)
        {
            foreach (var culture in new[] { CultureInfo.InvariantCulture, CultureInfo.CurrentUICulture })
            foreach (System.Collections.DictionaryEntry entry in ResourceManager.GetResourceSet(culture, true, true)!)
                resources[entry.Key] = entry.Value;
        }

        /// <summary>
        /// Sets both the default UI culture for threads created afterwards and the current thread's
        /// UI culture, since changing only the default would leave the calling thread on its old
        /// culture.
        /// </summary>
        private static void ApplyCulture(SupportedLanguage language)
        {
            var culture = CultureInfo.GetCultureInfo(language.CultureName);
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            _currentLanguage = language;
        }
    }

    [global::System.Configuration.SettingsProvider(typeof(NORNEZO.Storage.UserDataSettingsProvider))]
    internal sealed class LocalizationSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that concurrent reads and writes of the settings are
        /// serialized.
        /// </summary>
        private static readonly LocalizationSettings DefaultInstance = (LocalizationSettings)Synchronized(new LocalizationSettings());

        public static LocalizationSettings Default => DefaultInstance;

        public LocalizationSettings()
        {
        }

        [UserScopedSetting]
        [DefaultSettingValue("pl")]
        public string UiLanguage
        {
            get => ((string)(this["UiLanguage"]));
            set => this["UiLanguage"] = value;
        }
    }

    [System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
    public sealed class LocExtension : System.Windows.Markup.MarkupExtension
    {
        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        [System.Windows.Markup.ConstructorArgument("key")]
        public string? Key { get; set; }

        /// <summary>
        /// Resolves the key once, when the XAML is loaded; a null or blank Key makes GetString
        /// throw ArgumentException.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) =>
            LocalizationService.GetString(Key!);
    }
}
