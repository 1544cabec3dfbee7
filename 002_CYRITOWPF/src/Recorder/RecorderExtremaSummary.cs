/*
 * Holds one channel's extrema and turns them into localized minimum and maximum text for display.
 * When Extrema is null the minimum shows a no-samples message and the maximum is empty. FormatTime
 * gives the timestamp text for a sample position.
 */
using System.Globalization;
using CYRITO.Recorder;
using NORNEZO.Localization;

namespace NORNEZO.Recorder;

public sealed record RecorderExtremaSummary(string ChannelId,
                                            string Name,
                                            string Color,
                                            RecorderChannelExtrema Extrema,
                                            string MinimumTime,
                                            string MaximumTime)
{
    public string Minimum => Extrema is null
        ? LocalizationService.GetString("Recorder_ExtremaNoSamples")
        : LocalizationService.Format("Recorder_ExtremaMinimumFormat", Extrema.Minimum!.Value, MinimumTime);

    public string Maximum => Extrema is null
        ? ""
        : LocalizationService.Format("Recorder_ExtremaMaximumFormat", Extrema.Maximum!.Value, MaximumTime);

    public static string FormatTime(RecorderDataset dataset, RecorderTimeline timeline, int position)
    {
        // The timeline point's time is preferred, in invariant format. Without it, the record's
        // own time is used; position must be a valid index into both lists.
        return timeline.Points[position].Time?.ToString("yyyy-MM-dd HH:mm:ss",
                   CultureInfo.InvariantCulture) ?? dataset.Records[position].Time.ToCsv();
    }
}
