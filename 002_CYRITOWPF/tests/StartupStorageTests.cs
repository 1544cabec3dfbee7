/*
 * Checks that settings, the chosen UI language and migrated files land in the temporary
 * UserDataStore that UserDataFolder sets up, and that fresh instances read them back from there.
 * The migration test builds a legacy user.config and two retain.json copies, then runs
 * UserDataMigration.Initialize. It checks the imported setting and the single notice returned.
 */
using NORNEZO.Localization;
using NORNEZO.Properties;
using NORNEZO.Storage;
using Xunit;

namespace CYRITO.Tests;

[Collection("UserDataStore")]
public class StartupStorageTests : UserDataFolder
{
    /// <summary>
    /// Creates any missing parent folders, writes the text and returns the path, so calls can sit
    /// inside declarations.
    /// </summary>
    static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void SavedSettingIsReadBackByAFreshProvider()
    {
        Settings.Default.TestedCount = 7;
        Settings.Default.Save();

        // A new Settings instance reads from the store rather than from Settings.Default, so 7
        // proves the save reached disk. BackupFolder was never set and keeps its default "save".
        Assert.Equal(7, new Settings().TestedCount);
        Assert.Equal("save", new Settings().BackupFolder);
        Assert.True(File.Exists(UserDataStore.Current.ResolvePath("user.config")));
    }

    [Fact]
    public void ChosenLanguageIsKeptForTheNextStart()
    {
        LocalizationService.SavePreferredLanguage("en");

        Assert.Equal("en", new LocalizationSettings().UiLanguage);
        // "de" is refused with ArgumentException, while "en" was accepted.
        Assert.Throws<ArgumentException>(() => LocalizationService.SavePreferredLanguage("de"));
    }

    [Fact]
    public void MigrationTakesOverLegacySettingsAndReportsAConflict()
    {
        string legacy = Write(Path.Combine(Root, "legacy", "1.0.0.0", "user.config"),
            "<configuration><userSettings><NORNEZO.Properties.Settings><setting name=\"TestedCount\" serializeAs=\"String\">" +
            "<value>12</value></setting></NORNEZO.Properties.Settings></userSettings></configuration>");
        string program = Write(Path.Combine(Root, "program", "retain.json"), "[1]");
        string working = Write(Path.Combine(Root, "working", "retain.json"), "[2]");
        var store = UserDataStore.Current;

        var notices = UserDataMigration.Initialize(store, Path.GetDirectoryName(program)!,
            Path.GetDirectoryName(working)!, [legacy]);

        // The legacy user.config value 12 is imported into the new settings.
        Assert.Equal(12, new Settings().TestedCount);
        var notice = Assert.Single(notices);
        // Both folders hold retain.json, and the working folder's copy is the one placed in the
        // store. A single notice without an error records that.
        Assert.Equal((working, store.ResolvePath("retain.json"), (Exception?)null),
            (notice.Source, notice.Destination, notice.Error));
        Assert.Equal("[2]", File.ReadAllText(notice.Destination));
    }
}
