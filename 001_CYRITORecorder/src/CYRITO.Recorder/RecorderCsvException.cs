/*
 * Carries a CSV error kind with the row and field where it occurred. When they are not given, the
 * row defaults to 0 and the field to empty.
 */
using CsvHelper;
using CsvHelper.Configuration;

namespace CYRITO.Recorder;

public sealed class RecorderCsvException : Exception
{
    public RecorderCsvError Error { get; }
    public int Row { get; }
    public string Field { get; }

    public RecorderCsvException(RecorderCsvError error, int row = 0, string field = "", Exception? inner = null)
        : base($"{error}: row {row}, field {field}", inner)
    {
        Error = error;
        Row = row;
        Field = field;
    }
}
