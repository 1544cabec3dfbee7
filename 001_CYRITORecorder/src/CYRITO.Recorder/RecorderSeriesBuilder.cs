/*
 * Splits one channel's readings into continuous plot segments of X and Y arrays, starting a new
 * segment at each timeline break or missing reading.
 */
namespace CYRITO.Recorder;

public sealed record RecorderSeriesSegment(double[] X, double[] Y);

public static class RecorderSeriesBuilder {
    public static IReadOnlyList<RecorderSeriesSegment> Build(
        RecorderDataset dataset,
        RecorderTimeline timeline,
        RecorderChannel channel) {
        var segments = new List<RecorderSeriesSegment>();
        var xs = new List<double>();
        var ys = new List<double>();

        void Flush() {
            if (xs.Count > 0)
                segments.Add(new RecorderSeriesSegment(xs.ToArray(), ys.ToArray()));
            xs.Clear();
            ys.Clear();
        }

        for (var i = 0; i < dataset.Records.Count; i++) {
            // Points are paired with records by position, so the timeline needs at least as many
            // points as the dataset has records.
            var point = timeline.Points[i];
            var value = channel.Read(dataset.Records[i]);
            if (point.BreakBefore || value is null)
                Flush();

            if (value is not null) {
                xs.Add(point.X);
                ys.Add(value.Value);
            }
        }

        // Emits the trailing segment; no segment is ever empty, because Flush adds nothing when no
        // points are pending.
        Flush();
        return segments.AsReadOnly();
    }
}
