/*
 * Result of reading the device log, which separates an empty log, a saved CSV file and a partial
 * save. CsvSaved depends only on whether a file path was supplied.
 */
using NORNEZO.Recorder;

namespace NORNEZO.Communication.Results;

/// <summary>
/// Result of one device log read operation.
/// </summary>
internal sealed class DeviceLogReadResult : Result
{
    public bool IsEmpty { get; }
    public string? SavedFilePath { get; }
    public uint RecordsSaved { get; }
    public uint? FailedIndex { get; }
    public bool CsvSaved => SavedFilePath != null;
    /// <summary>
    /// Example: success false with a saved path gives IsPartial true; success false with no path
    /// gives false.
    /// </summary>
    public bool IsPartial => CsvSaved && !Success;
    internal RecorderDiagnosticStatus? DiagnosticLog { get; set; }

    internal DeviceLogReadResult(bool success, string message, bool isEmpty,
        string? savedFilePath = null, uint recordsSaved = 0, uint? failedIndex = null)
        : base(success, message)
    {
        IsEmpty = isEmpty;
        SavedFilePath = savedFilePath;
        RecordsSaved = recordsSaved;
        FailedIndex = failedIndex;
    }
}
