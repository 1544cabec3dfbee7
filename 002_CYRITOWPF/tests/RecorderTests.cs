/*
 * Tests the recorder view model and its helpers on a small device CSV. Load writes the text to a
 * temporary file and runs LoadAsync on a pool thread whose synchronization context runs posted
 * callbacks inline, then deletes the file. The tests check channel selection and the relative
 * timeline after a load, and that a bad value leaves no dataset and names its column in the
 * status. They also check that a saved file loads back to equal records, and how
 * RecorderTraceLookup reads line and step traces at a given x.
 */
using CYRITO.Recorder;
using NORNEZO.Localization;
using NORNEZO.Recorder;
using Xunit;

namespace CYRITO.Tests;

public class RecorderTests
{
    private const string DeviceHeader = "Timestamp (mm.dd hh:mm);TempA1;TempA2;TempA3;TSErrReg;DOReg;DIReg;WorkingMode;CoolingPhase;AlarmReg;NightMode;";
    /// <summary>
    /// Two rows ten minutes apart, across midnight. The first row has DOReg 16 and DIReg 1, and the
    /// second has both at 0.
    /// </summary>
    private const string DeviceCsv = DeviceHeader + "\n03.14 23:50;4.5;5.0;-18.2;0;16;1;1;2;0;1;\n03.15 00:00;4.0;5.1;-18.0;0;0;0;1;1;0;1;\n";

    /// <summary>
    /// The diagnostic log gets an append delegate that does nothing, so the tests write no log
    /// file.
    /// </summary>
    private static RecorderViewModel NewViewModel() =>
        new(new RecorderDiagnosticLog(Path.GetTempPath, append: (_, _) => Task.CompletedTask));

    private sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }

    private static string TempPath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");

    private static async Task<RecorderViewModel> Load(string csv)
    {
        var path = TempPath();
        await File.WriteAllTextAsync(path, csv);
        try
        {
            var viewModel = NewViewModel();
            // As under the WPF dispatcher, progress reports run in order before the load's continuation.
            await Task.Run(() =>
            {
                // The context is set inside Task.Run, so only that pool thread uses it and the
                // test thread's context stays as it was. It is current when LoadAsync starts.
                SynchronizationContext.SetSynchronizationContext(new InlineContext());
                return viewModel.LoadAsync(path);
            });
            return viewModel;
        }
        finally
        {
            // The file is removed whether the load succeeds or throws. The load has already been
            // awaited by then.
            File.Delete(path);
        }
    }

    [Fact]
    public async Task LoadsDeviceCsvIntoChannelsAndTimeline()
    {
        using var viewModel = await Load(DeviceCsv);

        Assert.Equal(RecorderChannels.All.Count, viewModel.Channels.Count);
        // DOReg 16 has only bit 4 set, which the load shows as DO5, and DIReg 1 gives DI1.
        // WorkingMode and NightMode are set in both rows but are not among the default selection.
        Assert.Equal(["TempA1", "TempA2", "TempA3", "DO5", "DI1", "CoolingPhase"],
            viewModel.Channels.Where(c => c.IsSelected).Select(c => c.Channel.Id));
        Assert.True(viewModel.Timeline!.UsesRelativeTime);
        // 23:50 and 00:00 on the next day become 0 and 10, so the relative axis counts minutes
        // from the first row.
        Assert.Equal([0.0, 10.0], viewModel.Timeline.Points.Select(p => p.X));
        Assert.Equal(LocalizationService.GetString("Recorder_Loaded"), viewModel.Status);
    }

    [Fact]
    public async Task ChannelWithoutDataStaysUnselected()
    {
        using var viewModel = await Load(DeviceCsv);

        // Selecting all still skips DI2, which has no column in the device header. DO1 is selected
        // through DOReg even though its bit is never set.
        viewModel.SelectChannels(true);

        Assert.False(viewModel.Channels.Single(c => c.Channel.Id == "DI2").IsSelected);
        Assert.True(viewModel.Channels.Single(c => c.Channel.Id == "DO1").IsSelected);
    }

    [Fact]
    public async Task BrokenCsvStatusNamesTheError()
    {
        // This row differs from the first DeviceCsv row only in DOReg, which is 200 here. The
        // rejected value is therefore in that column, and the status names it.
        using var viewModel = await Load(DeviceHeader + "\n03.14 23:50;4.5;5.0;-18.2;0;200;1;1;2;0;1;\n");

        Assert.Null(viewModel.Dataset);
        Assert.Contains(LocalizationService.GetString("Recorder_CsvError_InvalidValue"), viewModel.Status);
        Assert.Contains("DOReg", viewModel.Status);
    }

    [Fact]
    public async Task SavedCsvLoadsBack()
    {
        using var viewModel = await Load(DeviceCsv);
        var path = TempPath();
        try
        {
            await viewModel.SaveAsync(path);
            using var loaded = NewViewModel();

            Assert.True(await loaded.LoadAsync(path));
            // The records are compared element by element, so every parsed field must survive the
            // save.
            Assert.Equal(viewModel.Dataset!.Records, loaded.Dataset!.Records);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void LineTraceIsReadBetweenSamplesOfEachSegment()
    {
        // The first segment runs from x 0 to 10 with y from 1 to 3, and the second from x 4 to 8
        // with y fixed at 7. At x 5 the first gives 1 + (3 - 1) * 5 / 10 = 2 and the second gives
        // 7. At x 11 both segments have ended, so there is no sample.
        var lookup = new RecorderTraceLookup([new([0, 10], [1, 3]), new([4, 8], [7, 7])], false);

        Assert.Equal([2.0, 7.0], lookup.FindSamples(5));
        Assert.Empty(lookup.FindSamples(11));
    }

    [Fact]
    public void StepTraceKeepsTheLastSample()
    {
        // A step trace holds each value until the next sample. At 9.9 it still reads 0 from x 0,
        // and at 10 it reads 1 exactly on the sample.
        var lookup = new RecorderTraceLookup([new([0, 10, 20], [0, 1, 0])], true);

        Assert.Equal([0.0], lookup.FindSamples(9.9));
        Assert.Equal([1.0], lookup.FindSamples(10));
    }
}
