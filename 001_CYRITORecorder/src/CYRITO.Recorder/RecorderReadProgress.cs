/*
 * Read progress; TotalRecords is null when no total is given.
 */
namespace CYRITO.Recorder;

public sealed record RecorderReadProgress(int RecordsRead, int? TotalRecords);
