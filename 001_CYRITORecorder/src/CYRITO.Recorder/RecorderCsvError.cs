/*
 * Seven recorder CSV error codes, numbered from 0 in declared order.
 */
namespace CYRITO.Recorder;

public enum RecorderCsvError {
    EmptyFile,
    DuplicateColumn,
    MissingColumns,
    TooManyRecords,
    InvalidRow,
    UnsupportedVersion,
    InvalidValue
}
