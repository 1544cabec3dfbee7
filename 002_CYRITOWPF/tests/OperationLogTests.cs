/*
 * Tests that Logger.LogDataAsync writes a read result to a log file in Settings.Default.LogFolder
 * under Root, and that it reports Saved as false when that folder cannot be created.
 */
using NORNEZO.Class;
using NORNEZO.Properties;
using Xunit;
using static NORNEZO.Class.JSONConverter;

namespace CYRITO.Tests;

[Collection("UserDataStore")]
public class OperationLogTests : UserDataFolder
{
    static Logger.Data ReadResult()
    {
        KeyValuePair<string, decimal?>[] values = [new("LC", 1m), new("A1", -0.5m), new("tn", null)];
        return new(true, "Read completed", values, new NastawConf { nameNastaw = "Read", deviceType = EDeviceType.MSTX });
    }

    [Fact]
    public async Task AReadResultIsAppendedToTheDailyLogFile()
    {
        Settings.Default.LogFolder = Path.Combine(Root, "log");

        var result = await Logger.LogDataAsync(ReadResult());

        Assert.True(result.Saved);
        var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(Root, "log"))));
        Assert.EndsWith("] OK | MSTX | Read", lines[0]);
        // Each value goes on its own line as code = value, a null value shows as -, and the entry
        // ends with an empty line.
        Assert.Equal(["Read completed", "LC = 1", "A1 = -0.5", "tn = -", ""], lines[1..]);
    }

    [Fact]
    public async Task ALogFolderThatCannotBeMadeGivesNotSaved()
    {
        string blocker = Path.Combine(Root, "file");
        // A file sits where the folder must go, so creating the folder fails.
        File.WriteAllText(blocker, "");
        Settings.Default.LogFolder = Path.Combine(blocker, "log");

        Assert.False((await Logger.LogDataAsync(ReadResult())).Saved);
    }
}
