/*
 * Describes one recorder channel with a filtered reader and a raw reader.
 */
namespace CYRITO.Recorder;

public sealed record RecorderChannel(
    string Id,
    string ResourceKey,
    RecorderChannelKind Kind,
    Func<RecorderRecord, double?> Read,
    Func<RecorderRecord, double?> ReadRaw)
{
    /// <summary>
    /// Availability checks only the raw reader.
    /// </summary>
    public bool IsAvailable(RecorderDataset dataset)
        => dataset.Records.Any(r => ReadRaw(r) is not null);
}
