/*
 * Exercises the preset library in JSONConverter against files in a temporary user-data folder. The
 * constructor points the library file and backup folder settings into Root, so each test starts
 * from an empty library. The tests check that add, edit, rename and remove rewrite the file and
 * that a backup of the old content is written before each rewrite except the first. They also
 * check which change events are raised, that an edit merges parameters, and that a corrupt file
 * raises PresetLibraryException and is left untouched.
 */
using NORNEZO.Class;
using NORNEZO.Properties;
using Xunit;
using static NORNEZO.Class.JSONConverter;

namespace CYRITO.Tests;

[Collection("UserDataStore")]
public class PresetLibraryTests : UserDataFolder
{
    readonly string _file;
    readonly string _backups;

    public PresetLibraryTests()
    {
        // Assigning through Settings.Default redirects the library for the code under test and
        // also keeps the path for the assertions. UserDataFolder.Dispose reloads Settings
        // afterwards, so these unsaved values do not outlive the test.
        _file = Settings.Default.NastawConfFile = Path.Combine(Root, "library", "retain.json");
        _backups = Settings.Default.BackupFolder = Path.Combine(Root, "save");
    }

    static NastawConf Set(string name, params (string Code, decimal Value)[] values) => new()
    {
        nameNastaw = name,
        deviceType = EDeviceType.MST,
        dataNastaw = values.ToDictionary(v => v.Code, v => v.Value)
    };

    /// <summary>
    /// The backup folder only appears once a backup is written, so a missing folder counts as no
    /// backups.
    /// </summary>
    string[] Backups() => Directory.Exists(_backups) ? Directory.GetFiles(_backups) : [];

    [Fact]
    public void AddEditRenameAndRemoveGoThroughTheFileWithABackupBeforeEachRewrite()
    {
        var changes = new List<(NASTAW_ITEM, string)>();
        Action<NASTAW_ITEM, NastawConf> record = (item, conf) => changes.Add((item, conf.nameNastaw));
        NastawListChanged += record;
        try
        {
            JSONConverter.Add(Set("A", ("LC", 1m)));
            Assert.Empty(Backups());
            // A second preset with an existing name is refused, not overwritten.
            Assert.Throws<PresetLibraryException>(() => JSONConverter.Add(Set("A")));

            JSONConverter.Edit("A", Set("A", ("LC", 2.5m)));
            Assert.Equal(2.5m, GetNastaw("A").dataNastaw["LC"]);
            // The single backup holds the file as it was before the edit, still with LC at 1.
            Assert.Contains("\"LC\": 1", File.ReadAllText(Assert.Single(Backups())));

            // Editing under a new name renames the preset: A is gone, and the only preset left is
            // B with the new value.
            JSONConverter.Edit("A", Set("B", ("LC", 3m)));
            Assert.False(NastawExists("A"));
            Assert.Equal(3m, Assert.Single(GetList()).dataNastaw["LC"]);

            JSONConverter.Remove("B");
            Assert.Empty(GetList());
            // Three rewrites after the first add give three backups. Removing the last preset
            // still leaves the library file in place.
            Assert.Equal(3, Backups().Length);
            Assert.True(File.Exists(_file));
        }
        finally
        {
            NastawListChanged -= record;
        }

        // A rename is reported as UPDATED with the new name, not as a removal of the old one. The
        // add and both edits all report UPDATED.
        Assert.Equal([(NASTAW_ITEM.UPDATED, "A"), (NASTAW_ITEM.UPDATED, "A"), (NASTAW_ITEM.UPDATED, "B"), (NASTAW_ITEM.REMOVED, "B")],
            changes);
    }

    [Fact]
    public void AnEditWithoutSomeParametersKeepsTheirStoredValues()
    {
        JSONConverter.Add(Set("A", ("LC", 1m), ("A1", -2m)));

        JSONConverter.Edit("A", Set("A", ("LC", 4m)));

        // LC takes the new value 4, while A1, which the edit lacks, keeps -2. The edit merges into
        // the stored dictionary instead of replacing it.
        Assert.Equal(new Dictionary<string, decimal> { ["LC"] = 4m, ["A1"] = -2m }, GetNastaw("A").dataNastaw);
    }

    [Fact]
    public void ACorruptLibraryFileIsReportedAsAPresetLibraryException()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, "[{\"nameNastaw\": \"A\", ");

        Assert.Throws<PresetLibraryException>(() => GetList());
        Assert.Throws<PresetLibraryException>(() => JSONConverter.Add(Set("B")));
        // The failed add leaves the broken text exactly as it was.
        Assert.Equal("[{\"nameNastaw\": \"A\", ", File.ReadAllText(_file));
    }
}
