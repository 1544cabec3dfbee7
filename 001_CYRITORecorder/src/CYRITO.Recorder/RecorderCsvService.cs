/*
 * Reads recorder CSV data into a RecorderDataset and writes datasets out in a fixed
 * semicolon-delimited export layout. LoadAsync opens a file and passes a reader to ReadAsync.
 * ReadAsync checks the header and chooses between the versioned export layout, recognized by a
 * FormatVersion column, and an older layout with a year-less timestamp column. It then validates
 * each row through the Value, Double, Byte and ParseTime helpers, and rethrows CsvHelper failures
 * as RecorderCsvException. SaveAsync writes through WriteAsync into a temporary file beside the
 * target and then swaps that file into place.
 */
using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;

namespace CYRITO.Recorder;

public sealed class RecorderCsvService
{
    /// <summary>
    /// Row cap of 2^20; the check runs before each add, so exactly this many data rows are accepted
    /// and one more throws TooManyRecords.
    /// </summary>
    public const int MaxRecords = 1_048_576;
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// DI2 is never required on read, so a file without that column loads with DI2 null on every
    /// record.
    /// </summary>
    private static readonly string[] DataColumns = new[]
    {
        "TempA1", "TempA2", "TempA3", "TSErrReg", "DOReg",
        "DIReg", "DI2", "WorkingMode", "CoolingPhase", "AlarmReg", "NightMode"
    };
    /// <summary>
    /// Header order here must match the value array written per row in WriteAsync; minus DI2, it is
    /// also the required set for versioned input.
    /// </summary>
    private static readonly string[] ExportColumns = new[] { "FormatVersion", "Index", "Timestamp", "TimeBasis", "Protocol", "IsComplete" }
        .Concat(DataColumns).ToArray();

    /// <summary>
    /// Invalid UTF-8 bytes throw while decoding, and a byte order mark may switch the encoding;
    /// only the bare file name becomes the dataset's source name.
    /// </summary>
    public async Task<RecorderDataset> LoadAsync(string path, IProgress<RecorderReadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using StreamReader reader = new(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true);
        return await ReadAsync(reader, Path.GetFileName(path), progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RecorderDataset> ReadAsync(TextReader reader, string sourceName, IProgress<RecorderReadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The delimiter is detected among semicolon, comma and tab. Raw cell text is kept out of
        // exception messages, and fields are capped at 4096 characters.
        CsvConfiguration config = new(Invariant)
        {
            DetectDelimiter = true,
            DetectDelimiterValues = new[] { ";", ",", "\t" },
            TrimOptions = TrimOptions.Trim,
            IgnoreBlankLines = true,
            ExceptionMessagesContainRawData = false,
            MaxFieldSize = 4096
        };
        using CsvReader csv = new(reader, config, leaveOpen: true);
        try
        {
            // This first read consumes the header row; a file with no rows at all reports
            // EmptyFile at row 0.
            if (!await csv.ReadAsync().ConfigureAwait(false))
                throw new RecorderCsvException(RecorderCsvError.EmptyFile, 0, "");
            csv.ReadHeader();
            string[] header = csv.HeaderRecord ?? Array.Empty<string>();
            // Trailing blank header cells are dropped, so a header ending in a delimiter is
            // accepted; headerCount then sets the minimum row width.
            int headerCount = header.Length;
            while (headerCount > 0 && string.IsNullOrWhiteSpace(header[headerCount - 1])) headerCount--;
            Dictionary<string, int> columns = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headerCount; i++)
            {
                // Names are trimmed and stripped of a leading BOM and are compared
                // case-insensitively; an empty name in the middle of the header is also reported
                // as DuplicateColumn.
                string name = header[i]!.Trim().TrimStart('\uFEFF');
                if (name.Length == 0 || !columns.TryAdd(name, i))
                    throw new RecorderCsvException(RecorderCsvError.DuplicateColumn, 1, name);
            }
            // A FormatVersion column selects the versioned layout, which needs every export column
            // but DI2. Otherwise the legacy timestamp column plus the data columns are needed; the
            // first missing label is reported.
            bool versioned = columns.ContainsKey("FormatVersion");
            string timeColumn = versioned ? "Timestamp" : "Timestamp (mm.dd hh:mm)";
            foreach (string label in versioned ? ExportColumns.Where(static c => c != "DI2") : new[] { timeColumn }.Concat(DataColumns.Where(static c => c != "DI2")))
                if (!columns.ContainsKey(label)) throw new RecorderCsvException(RecorderCsvError.MissingColumns, 1, label);
            List<RecorderRecord> records = new();
            HashSet<int> indices = new();
            // Protocol and completeness are file-wide: the first row sets them and every later row
            // must match.
            RecorderProtocol? protocol = null;
            bool? isComplete = null;
            while (await csv.ReadAsync().ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                int row = csv.Parser.RawRow;
                if (records.Count >= MaxRecords) throw new RecorderCsvException(RecorderCsvError.TooManyRecords, row, "");
                string[] fields = csv.Parser.Record ?? Array.Empty<string>();
                // Short rows throw; extra fields past the header width are allowed only when
                // blank, such as a trailing delimiter.
                if (fields.Length < headerCount || fields.Skip(headerCount).Any(static f => !string.IsNullOrWhiteSpace(f)))
                    throw new RecorderCsvException(RecorderCsvError.InvalidRow, row, "");
                if (versioned && Value("FormatVersion", columns, fields, row) != "1") throw new RecorderCsvException(RecorderCsvError.UnsupportedVersion, row, "FormatVersion");
                RecorderTimestamp time = ParseTime(Value(timeColumn, columns, fields, row), row, timeColumn);
                // In the legacy layout a record's index is its zero-based position among data
                // rows.
                int index = records.Count;
                RecorderTimeBasis basis = time.Year is null ? RecorderTimeBasis.MissingYear : RecorderTimeBasis.Absolute;
                if (versioned)
                {
                    // NumberStyles.None allows digits only, with no sign or spaces; indices must
                    // be unique but need not be sorted or contiguous.
                    if (!int.TryParse(Value("Index", columns, fields, row), NumberStyles.None, Invariant, out index) || !indices.Add(index)) throw Invalid("Index", row);
                    // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers
                    // outside the enum. The basis must agree with the timestamp: MissingYear
                    // exactly when no year was parsed.
                    if (!Enum.TryParse(Value("TimeBasis", columns, fields, row), false, out basis) || !Enum.IsDefined(basis) || (basis == RecorderTimeBasis.MissingYear) != (time.Year is null)) throw Invalid("TimeBasis", row);
                    if (!Enum.TryParse(Value("Protocol", columns, fields, row), false, out RecorderProtocol rowProtocol) || !Enum.IsDefined(rowProtocol) || protocol is not null && rowProtocol != protocol) throw Invalid("Protocol", row);
                    protocol = rowProtocol;
                }
                // IsComplete is required in the versioned layout but optional in the legacy one;
                // only "0" or "1" is accepted.
                if (columns.ContainsKey("IsComplete"))
                {
                    string text = Value("IsComplete", columns, fields, row);
                    if (text != "0" && text != "1") throw Invalid("IsComplete", row);
                    bool value = text == "1";
                    if (isComplete is not null && isComplete != value) throw Invalid("IsComplete", row);
                    isComplete = value;
                }
                records.Add(new RecorderRecord
                {
                    Index = index,
                    Time = time,
                    TimeBasis = basis,
                    TempA1 = Double("TempA1", csv, columns, fields, row),
                    TempA2 = Double("TempA2", csv, columns, fields, row),
                    TempA3 = Double("TempA3", csv, columns, fields, row),
                    TSErrReg = Byte("TSErrReg", 7, columns, fields, row),
                    DOReg = Byte("DOReg", 127, columns, fields, row),
                    DIReg = Byte("DIReg", 1, columns, fields, row),
                    DI2 = Byte("DI2", 1, columns, fields, row),
                    WorkingMode = Byte("WorkingMode", 3, columns, fields, row),
                    CoolingPhase = Byte("CoolingPhase", 2, columns, fields, row),
                    AlarmReg = Byte("AlarmReg", 3, columns, fields, row),
                    NightMode = Byte("NightMode", 1, columns, fields, row)
                });
                // Progress is reported every 256 rows with an unknown total, then once at the end
                // with the final count as total.
                if (records.Count % 256 == 0) progress?.Report(new RecorderReadProgress(records.Count, null));
            }
            cancellationToken.ThrowIfCancellationRequested();
            // A header with no data rows is treated as an empty file.
            if (records.Count == 0) throw new RecorderCsvException(RecorderCsvError.EmptyFile, 0, "");
            progress?.Report(new RecorderReadProgress(records.Count, records.Count));
            // With no Protocol column, the enum's default value is used; a missing IsComplete
            // column means complete.
            return new RecorderDataset(records, sourceName, protocol.GetValueOrDefault(), isComplete ?? true);
        }
        catch (CsvHelperException error)
        {
            // Parser errors such as bad quoting or an oversized field become InvalidRow at the
            // current raw row.
            throw new RecorderCsvException(RecorderCsvError.InvalidRow, csv.Parser.RawRow, "", error);
        }
    }
    /// <summary>
    /// An absent column yields an empty string; indexing is in range because rows were checked to
    /// be at least headerCount wide.
    /// </summary>
    private static string Value(string name, Dictionary<string, int> columns, string[] fields, int row)
      => columns.TryGetValue(name, out int index) ? fields[index].Trim() : "";
    private static RecorderCsvException Invalid(string name, int row) => new(RecorderCsvError.InvalidValue, row, name);
    private static double? Double(string name, CsvReader csv, Dictionary<string, int> columns, string[] fields, int row)
    {
        string x = Value(name, columns, fields, row);
        if (x.Length == 0) return null;
        // Without a dot and outside comma-delimited files, a comma counts as the decimal
        // separator: "-3,25" in a semicolon file parses as -3.25.
        if (!x.Contains('.') && csv.Parser.Delimiter != ",") x = x.Replace(',', '.');
        // Exponents, thousands separators and non-finite values are rejected, as is anything
        // outside -128 to 127.
        if (!double.TryParse(x, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant, out double value) || !double.IsFinite(value) || value is < -128 or > 127) throw Invalid(name, row);
        return value;
    }
    private static byte? Byte(string name, int max, Dictionary<string, int> columns, string[] fields, int row)
    {
        string x = Value(name, columns, fields, row);
        if (x.Length == 0) return null;
        // Digits only, capped per column: with TSErrReg's limit of 7, "8" throws InvalidValue.
        if (!byte.TryParse(x, NumberStyles.None, Invariant, out byte value) || value > max) throw Invalid(name, row);
        return value;
    }
    private static RecorderTimestamp ParseTime(string text, int row, string field)
    {
        // Legacy "MM.dd HH:mm" text gets the leap year 2000 prepended, so "02.29 08:15" still
        // parses; the year is then dropped.
        if (DateTime.TryParseExact("2000." + text, "yyyy.MM.dd HH:mm", Invariant, DateTimeStyles.None, out DateTime date)) return new(null, date.Month, date.Day, date.Hour, date.Minute);
        // Exported text has seconds or stops at minutes, which then become 0; years below 100 are
        // rejected.
        if (DateTime.TryParseExact(text, new[] { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm" }, Invariant, DateTimeStyles.None, out DateTime exported) && exported.Year >= 100) return new(exported.Year, exported.Month, exported.Day, exported.Hour, exported.Minute, exported.Second);
        throw new RecorderCsvException(RecorderCsvError.InvalidValue, row, field);
    }
    public async Task SaveAsync(RecorderDataset dataset, string path, CancellationToken cancellationToken = default)
    {
        if (dataset.Records.Count == 0) throw new ArgumentException("Cannot export an empty dataset.", nameof(dataset));
        string fullPath = Path.GetFullPath(path);
        // The temporary file sits in the target directory under a dot-prefixed name with a random
        // GUID, so the final Replace or Move stays on one volume.
        string temporary = Path.Combine(Path.GetDirectoryName(fullPath)!, "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (StreamWriter writer = new(temporary, false, new UTF8Encoding(true)))
            { await WriteAsync(dataset, writer, cancellationToken).ConfigureAwait(false); }
            cancellationToken.ThrowIfCancellationRequested();
            // An existing target is replaced without a backup, otherwise the temporary file is
            // moved into place.
            if (File.Exists(fullPath)) File.Replace(temporary, fullPath, null);
            else File.Move(temporary, fullPath);
        }
        finally
        {
            // Runs after failure or cancellation too, removing a leftover temporary file.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    /// <summary>
    /// Output is invariant-culture and semicolon-delimited, so decimals use a dot; the caller's
    /// writer stays open.
    /// </summary>
    public async Task WriteAsync(RecorderDataset dataset, TextWriter writer, CancellationToken cancellationToken = default)
    {
        using CsvWriter csv = new(writer, new CsvConfiguration(Invariant) { Delimiter = ";" }, leaveOpen: true);
        foreach (string column in ExportColumns) csv.WriteField(column);
        await csv.NextRecordAsync().ConfigureAwait(false);
        foreach (RecorderRecord record in dataset.Records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // FormatVersion is always "1", Protocol and IsComplete repeat on every row, and null
            // readings become empty fields, which ReadAsync maps back to null.
            foreach (object? value in new object?[] { "1", record.Index, record.Time.ToCsv(), record.TimeBasis.ToString(), dataset.Protocol.ToString(), dataset.IsComplete ? "1" : "0", record.TempA1, record.TempA2, record.TempA3, record.TSErrReg, record.DOReg, record.DIReg, record.DI2, record.WorkingMode, record.CoolingPhase, record.AlarmReg, record.NightMode }) csv.WriteField(value);
            await csv.NextRecordAsync().ConfigureAwait(false);
        }
    }
}
