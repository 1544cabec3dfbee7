/*
 * Tests for the recorder library. They cover reading device and exported CSV text through
 * RecorderCsvService, saving a dataset and loading it back, and building a timeline with
 * RecorderTimeline.Build that the series, extrema and nearest-sample lookups then use. They also
 * check that malformed input is rejected. The helpers build inputs in memory: Read parses a string
 * under the name test.csv, Dataset numbers rows from 0 and sets only TempA1, and At fixes the
 * month to March.
 */
using CYRITO.Recorder;

namespace CYRITO.Recorder.Tests;

public class RecorderTests {
    /// <summary>
    /// Device rows end with a trailing semicolon, as this header does; the export header has none
    /// and adds the FormatVersion, Index, TimeBasis, Protocol, IsComplete and DI2 columns.
    /// </summary>
    private const string DeviceHeader = "Timestamp (mm.dd hh:mm);TempA1;TempA2;TempA3;TSErrReg;DOReg;DIReg;WorkingMode;CoolingPhase;AlarmReg;NightMode;";
    private const string ExportHeader = "FormatVersion;Index;Timestamp;TimeBasis;Protocol;IsComplete;TempA1;TempA2;TempA3;TSErrReg;DOReg;DIReg;DI2;WorkingMode;CoolingPhase;AlarmReg;NightMode";
    /// <summary>
    /// Single throws unless exactly one channel has the Id TempA1.
    /// </summary>
    private static readonly RecorderChannel TempA1 = RecorderChannels.All.Single(c => c.Id == "TempA1");

    private static Task<RecorderDataset> Read(string text) =>
        new RecorderCsvService().ReadAsync(new StringReader(text), "test.csv");

    private static RecorderDataset Dataset(params (RecorderTimestamp Time, double Temp)[] rows) =>
        new(rows.Select((r, i) => new RecorderRecord { Index = i, Time = r.Time, TempA1 = r.Temp }), "test");

    /// <summary>
    /// The year defaults to 2024; passing null gives a timestamp without a year, like the timestamp
    /// of a device CSV row.
    /// </summary>
    private static RecorderTimestamp At(int day, int hour, int minute, int? year = 2024) => new(year, 3, day, hour, minute);

    [Fact]
    public async Task LoadsDeviceCsv() {
        // The TempA2 value "5,0" uses a decimal comma and is asserted below to read as 5.0; device
        // timestamps carry no year, hence HasMissingYear and the MissingYear basis.
        var dataset = await Read(DeviceHeader + "\n03.14 23:50;4.5;5,0;-18.2;0;3;1;1;2;0;1;\n03.15 00:00;4.0;5.1;-18.0;0;1;0;1;1;0;1;\n");

        Assert.Equal(2, dataset.Records.Count);
        Assert.True(dataset.HasMissingYear);
        var first = dataset.Records[0];
        Assert.Equal(new RecorderTimestamp(null, 3, 14, 23, 50), first.Time);
        Assert.Equal(RecorderTimeBasis.MissingYear, first.TimeBasis);
        Assert.Equal(5.0, first.TempA2);
        Assert.Equal((byte)3, first.DOReg);
        // DI2 is null because the device header has no DI2 column.
        Assert.Null(first.DI2);
    }

    [Fact]
    public async Task LoadsExportedCsv() {
        // The empty TempA2 and TempA3 fields load as null, IsComplete 0 makes the dataset
        // incomplete, and Index 7 is kept as given.
        var dataset = await Read(ExportHeader + "\n1;7;2024-03-14T23:50:30;Absolute;Unknown;0;4.5;;;0;1;0;1;1;2;0;1\n");

        var record = Assert.Single(dataset.Records);
        Assert.Equal(7, record.Index);
        Assert.Equal(new RecorderTimestamp(2024, 3, 14, 23, 50, 30), record.Time);
        Assert.Null(record.TempA2);
        Assert.Equal((byte)1, record.DI2);
        Assert.False(dataset.IsComplete);
    }

    [Fact]
    public async Task ExportsAndLoadsBack() {
        var service = new RecorderCsvService();
        var source = await Read(DeviceHeader + "\n03.14 23:50;4.5;;-18.2;0;3;1;1;2;0;1;\n");
        // A random name in the temp folder keeps runs apart; the finally block deletes the file
        // even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        try {
            await service.SaveAsync(source, path);
            var loaded = await service.LoadAsync(path);

            Assert.Equal(source.Records, loaded.Records);
            Assert.Equal(Path.GetFileName(path), loaded.SourceName);
        } finally {
            File.Delete(path);
        }
    }

    [Fact]
    public void BuildsTimelineAndSeriesAcrossGap() {
        // The samples are 10 minutes apart, then jump 100 minutes from 00:20 to 02:00; that jump
        // is asserted to be one gap, not a discontinuity, and to split the series into [1,2,3] and
        // [4,5].
        var dataset = Dataset((At(1, 0, 0), 1), (At(1, 0, 10), 2), (At(1, 0, 20), 3), (At(1, 2, 0), 4), (At(1, 2, 10), 5));

        var timeline = RecorderTimeline.Build(dataset, null, false);
        var segments = RecorderSeriesBuilder.Build(dataset, timeline, TempA1);

        Assert.True(timeline.UsesCalendarTime);
        Assert.Equal(new DateTime(2024, 3, 1, 2, 0, 0).ToOADate(), timeline.Points[3].X);
        Assert.Equal(TimeSpan.FromMinutes(10), timeline.TypicalInterval);
        Assert.Equal((1, 0), (timeline.Gaps, timeline.Discontinuities));
        Assert.Equal([[1.0, 2, 3], [4.0, 5]], segments.Select(s => s.Y));
    }

    [Fact]
    public void MissingYearGivesRelativeMinutesAndCountsClockGoingBack() {
        // The third sample (00:05) is earlier than the second (00:10), so the clock goes back.
        var dataset = Dataset((At(1, 0, 0, null), 1), (At(1, 0, 10, null), 2), (At(1, 0, 5, null), 3));

        var timeline = RecorderTimeline.Build(dataset, null, false);

        Assert.True(timeline.UsesRelativeTime);
        Assert.False(timeline.UsesCalendarTime);
        // Without a year, X is the minutes since the first sample: 0, 10 and 5; the backward step
        // sets BreakBefore and counts as a discontinuity.
        Assert.Equal([0.0, 10, 5], timeline.Points.Select(p => p.X));
        Assert.Null(timeline.Points[1].Time);
        Assert.True(timeline.Points[2].BreakBefore);
        Assert.Equal((0, 1), (timeline.Gaps, timeline.Discontinuities));
    }

    [Fact]
    public void ReferenceYearRollsOverAtNewYear() {
        var dataset = Dataset((new(null, 12, 31, 23, 50), 1), (new(null, 1, 1, 0, 0), 2));

        // With reference year 2023 and rollover on, the step from 12-31 to 01-01 moves into 2024,
        // so it is not a discontinuity.
        var timeline = RecorderTimeline.Build(dataset, 2023, true);

        Assert.True(timeline.UsesCalendarTime);
        Assert.Equal([new DateTime(2023, 12, 31, 23, 50, 0), new DateTime(2024, 1, 1)], timeline.Points.Select(p => p.Time));
        Assert.Equal(0, timeline.Discontinuities);
    }

    [Fact]
    public void UnusableTimesFallBackToSamplePositions() {
        // February 29 does not exist in 2023, so X falls back to the sample positions 0 and 1.
        var dataset = Dataset((new(null, 2, 29, 0, 0), 1), (new(null, 3, 1, 0, 0), 2));

        var timeline = RecorderTimeline.Build(dataset, 2023, false);

        Assert.False(timeline.UsesCalendarTime || timeline.UsesRelativeTime);
        Assert.Equal([0.0, 1], timeline.Points.Select(p => p.X));
    }

    [Fact]
    public void TimeRangeReachesBackFromLastPoint() {
        var dataset = Dataset((At(1, 0, 0), 1), (At(20, 12, 0), 2));

        // A week ends at the last point (March 20, 12:00) and starts seven days earlier; the left
        // edge is compared to 6 decimal places.
        var (left, right) = RecorderTimeline.Build(dataset, null, false).GetTimeRange(RecorderTimeRange.Week);

        Assert.Equal(new DateTime(2024, 3, 13, 12, 0, 0).ToOADate(), left, 6);
        Assert.Equal(new DateTime(2024, 3, 20, 12, 0, 0).ToOADate(), right);
    }

    [Fact]
    public void FindsExtremaInRange() {
        var dataset = Dataset((At(1, 0, 0), 9), (At(1, 0, 10), 2), (At(1, 0, 20), 7), (At(1, 0, 30), -5));
        var timeline = RecorderTimeline.Build(dataset, null, false);

        // The range from 00:10 to 00:20 leaves out 9 and -5, so the minimum is 2 at position 1 and
        // the maximum is 7 at position 2.
        var extrema = RecorderExtrema.Find(dataset, timeline, TempA1, timeline.Points[1].X, timeline.Points[2].X);

        Assert.NotNull(extrema);
        Assert.Equal((1, 2.0), (extrema.Minimum.RecordPosition, extrema.Minimum.Value));
        Assert.Equal((2, 7.0), (extrema.Maximum.RecordPosition, extrema.Maximum.Value));
    }

    [Fact]
    public void FindsNearestSampleButNotInsideGap() {
        var dataset = Dataset((At(1, 0, 0), 1), (At(1, 0, 10), 2), (At(1, 0, 20), 3), (At(1, 3, 0), 4));
        var timeline = RecorderTimeline.Build(dataset, null, false);
        var lookup = new RecorderSampleLookup(timeline);

        // 00:12 is nearest to 00:10 (position 1); 01:30 lies inside the 00:20–03:00 gap, so no
        // sample is returned.
        Assert.Equal(1, lookup.FindNearest(new DateTime(2024, 3, 1, 0, 12, 0).ToOADate())?.RecordPosition);
        Assert.Null(lookup.FindNearest(new DateTime(2024, 3, 1, 1, 30, 0).ToOADate()));
    }

    /// <summary>
    /// Empty text gives EmptyFile with no field; a header without NightMode names that column;
    /// DOReg 128 fails; a second row with Protocol Ver5x after Unknown fails on Protocol.
    /// </summary>
    [Theory]
    [InlineData("", RecorderCsvError.EmptyFile, "")]
    [InlineData("Timestamp (mm.dd hh:mm);TempA1;TempA2;TempA3;TSErrReg;DOReg;DIReg;WorkingMode;CoolingPhase;AlarmReg;\n03.14 23:50;4.5;5.0;-18.2;0;1;0;1;2;0;\n", RecorderCsvError.MissingColumns, "NightMode")]
    [InlineData(DeviceHeader + "\n03.14 23:50;4.5;5.0;-18.2;0;128;0;1;2;0;1;\n", RecorderCsvError.InvalidValue, "DOReg")]
    [InlineData(ExportHeader + "\n1;0;2024-03-14T23:50:00;Absolute;Unknown;1;4.5;;;;;;;;;;\n1;1;2024-03-15T00:00:00;Absolute;Ver5x;1;4.5;;;;;;;;;;\n", RecorderCsvError.InvalidValue, "Protocol")]
    public async Task RejectsInvalidCsv(string text, RecorderCsvError error, string field) {
        var ex = await Assert.ThrowsAsync<RecorderCsvException>(() => Read(text));

        Assert.Equal((error, field), (ex.Error, ex.Field));
    }
}
