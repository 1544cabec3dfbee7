/*
 * Tests LocalizationService and SupportedLanguages against the current UI culture. Each test sets
 * CurrentUICulture, and Dispose restores the value captured when the instance was built.
 */
using System.Collections;
using System.Globalization;
using NORNEZO.Localization;
using Xunit;

namespace CYRITO.Tests;

public class LocalizationTests : IDisposable
{
    readonly CultureInfo _previous = CultureInfo.CurrentUICulture;

    public void Dispose() => CultureInfo.CurrentUICulture = _previous;

    [Fact]
    public void GivesTheTextOfTheUiLanguage()
    {
        CultureInfo.CurrentUICulture = new CultureInfo("pl");
        Assert.Equal("Anuluj", LocalizationService.GetString("Common_Cancel"));
        CultureInfo.CurrentUICulture = new CultureInfo("en");
        Assert.Equal("Cancel", LocalizationService.GetString("Common_Cancel"));
        // A missing key gives the key in square brackets instead of failing.
        Assert.Equal("[No_Such_Key]", LocalizationService.GetString("No_Such_Key"));
    }

    [Fact]
    public void StartupResourcesHoldTheStringsOfTheUiLanguage()
    {
        CultureInfo.CurrentUICulture = new CultureInfo("en");
        var resources = new Hashtable();

        LocalizationService.CopyStringsTo(resources);

        Assert.Equal("Cancel", resources["Common_Cancel"]);
    }

    [Fact]
    public void CultureNameResolvesToItsLanguage()
    {
        Assert.Equal("en", SupportedLanguages.GetOrDefault("en-GB").Code);
        // A culture resolves to its language, e.g. en-GB to en; an unsupported one such as de-DE
        // gives DefaultCode.
        Assert.Equal(SupportedLanguages.DefaultCode, SupportedLanguages.GetOrDefault("de-DE").Code);
    }
}
