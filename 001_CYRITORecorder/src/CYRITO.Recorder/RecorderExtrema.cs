/*
 * Finds the lowest and highest finite readings of one channel among records whose timeline X lies
 * inside an inclusive window, and reports each with its record position and X.
 */
namespace CYRITO.Recorder;

public sealed record RecorderExtremum(int RecordPosition, double X, double Value);

public sealed record RecorderChannelExtrema(RecorderExtremum Minimum, RecorderExtremum Maximum);

public static class RecorderExtrema {
    public static RecorderChannelExtrema? Find(
        RecorderDataset dataset,
        RecorderTimeline timeline,
        RecorderChannel channel,
        double left,
        double right) {
        // Rejects NaN or infinite bounds and reversed windows; left equal to right is allowed and
        // matches only samples at exactly that X.
        if (!double.IsFinite(left) || !double.IsFinite(right) || left > right)
            throw new ArgumentOutOfRangeException(nameof(left));

        // Timeline points are paired with records by position, so the two counts must agree.
        if (timeline.Points.Count != dataset.Records.Count)
            throw new ArgumentException("Timeline and dataset must contain the same number of records.", nameof(timeline));

        RecorderExtremum? minimum = null;
        RecorderExtremum? maximum = null;

        for (var i = 0; i < dataset.Records.Count; i++) {
            var x = timeline.Points[i].X;
            if (x < left || x > right || !double.IsFinite(x))
                continue;

            var value = channel.Read(dataset.Records[i]);
            if (value is null || !double.IsFinite(value.Value))
                continue;

            // Strict comparisons keep the first record when several share an extreme; for example,
            // values 5, 3, 3 give a minimum at position 1.
            if (minimum is null || value.Value < minimum.Value)
                minimum = new RecorderExtremum(i, x, value.Value);
            if (maximum is null || value.Value > maximum.Value)
                maximum = new RecorderExtremum(i, x, value.Value);
        }

        // Null when no record in the window had a finite reading; minimum and maximum are always
        // set together, so maximum is non-null here.
        return minimum is null ? null : new RecorderChannelExtrema(minimum, maximum!);
    }
}
