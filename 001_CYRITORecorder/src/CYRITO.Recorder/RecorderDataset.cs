/*
 * Holds a fixed snapshot of records along with their source name, protocol and completeness flag.
 * The record sequence is copied into an array once, at construction.
 */
using System.Collections.ObjectModel;

namespace CYRITO.Recorder;

public sealed class RecorderDataset(
    IEnumerable<RecorderRecord> records,
    string sourceName,
    RecorderProtocol protocol = RecorderProtocol.Unknown,
    bool isComplete = true) {
    public IReadOnlyList<RecorderRecord> Records { get; } = new ReadOnlyCollection<RecorderRecord>(records.ToArray());

    public string SourceName { get; } = sourceName;

    public RecorderProtocol Protocol { get; } = protocol;

    public bool IsComplete { get; } = isComplete;

    /// <summary>
    /// True when at least one record's timestamp has no year, and false for an empty dataset.
    /// </summary>
    public bool HasMissingYear => Records.Any(r => r.Time.Year is null);
}
